/*
 * Exception type that the enum and integer config items throw from Parse when a value is invalid
 * or out of range.
 */
using System;

namespace Lordalix.Config
{
    public class ConfigException : Exception
    {
        public ConfigException(string message) : base(message) {}

        public ConfigException(string message, Exception innerException) : base(message, innerException) {}
    }
}
