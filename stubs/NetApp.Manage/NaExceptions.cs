// Stand-in for the storage vendor's client SDK (NetApp.Manage), which no registry serves: the
// exceptions that NaServer.InvokeElem throws and the storage sensors catch by type.
using System;

namespace NetApp.Manage
{
    /// <summary>
    /// The cluster refused the user and password (HTTP 401).
    /// </summary>
    public class NaAuthException : Exception
    {
        public NaAuthException(string message) : base(message) {}
    }

    /// <summary>
    /// The API call reached the cluster and failed there; the message is the reply's reason.
    /// </summary>
    public class NaApiFailedException : Exception
    {
        public NaApiFailedException(string reason) : base(reason) {}
    }

    /// <summary>
    /// The cluster could not be reached, answered with another HTTP error, or with no API reply.
    /// </summary>
    public class NaProtocolException : Exception
    {
        public NaProtocolException(string message, Exception innerException = null) : base(message, innerException) {}
    }
}
