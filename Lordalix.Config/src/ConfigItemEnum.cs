using System;

namespace Lordalix.Config
{
    /// <summary>
    /// T is expected to be an enum type; Enum.IsDefined and Enum.Parse throw otherwise.
    /// </summary>
    public class ConfigItemEnum<T> : ConfigItem
    {
        public T enumValue
        {
            get
            {
                // Throws if Value is still null or holds a different type, such as an int default
                // from the constructor below.
                return (T)Value;
            }
        }

        public ConfigItemEnum(string name, string[] parameterNameList, string description, bool isMandatory)
            : base(name, parameterNameList, description, isMandatory)
        {
        }

        public ConfigItemEnum(string name, string parameterName, string description, bool isMandatory)
            : base(name, parameterName, description, isMandatory)
        {
        }

        public ConfigItemEnum(string name, string parameterName, string description, int defaultValue)
            : base(name, parameterName, description, defaultValue)
        {
        }

        /// <summary>
        /// IsDefined is case-sensitive and also accepts numeric strings of defined values, so
        /// "error" fails where "Error" succeeds.
        /// </summary>
        internal override bool Parse(string value)
        {
            // Try to convert the value string into the type of the enum
            if (Enum.IsDefined(typeof(T), value))
                // Conversion was successful, so use result
                Value = Enum.Parse(typeof(T), value);
            else
            {
                // Conversion was not successful, so produce an error
                // create possible string
                string s = "";
                foreach (string st in Enum.GetNames(typeof(T)))
                    s = s + st + " | ";
                // Strips the trailing " | " separator; for names A and B the list reads "A | B".
                s = s.Substring(0, s.Length - 3);

                throw new ConfigException("The value for Parameter " + Name + " is invalid. Valid values are: " + s);
            }

            return true;
        }
    }
}
