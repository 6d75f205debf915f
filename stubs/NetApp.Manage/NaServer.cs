// Stand-in for the storage vendor's client SDK (NetApp.Manage), which no registry serves: a
// connection to the storage cluster's XML API, with just the members the storage sensors call.
// InvokeElem really posts the request over HTTP(S) and parses the reply.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace NetApp.Manage
{
    /// <summary>
    /// Builds the URL from the transport, host, port and a fixed filer path, and wraps the request
    /// in a versioned netapp envelope. It posts this with basic authentication and turns a 401, any
    /// other HTTP error, a timeout, a non-XML reply, a reply without results and a failed status
    /// into the exceptions the sensors catch.
    /// </summary>
    public class NaServer
    {
        public enum SERVER_TYPE { FILER }

        public enum TRANSPORT_TYPE { HTTP, HTTPS }

        /// <summary>
        /// Both styles send the user and password as HTTP basic authentication.
        /// </summary>
        public enum AUTH_STYLE { LOGIN_PASSWORD, BASIC_AUTH }

        private static readonly XNamespace API_NAMESPACE = "http://www.netapp.com/filer/admin";
        private const string FILER_URL = "/servlets/netapp.servlets.admin.XMLrequest_filer";

        private readonly string host;
        private readonly int majorVersion;
        private readonly int minorVersion;
        private string user;
        private string password;

        public SERVER_TYPE ServerType { get; set; }

        public TRANSPORT_TYPE TransportType { get; set; }

        public int Port { get; set; }

        public AUTH_STYLE Style { get; set; }

        /// <summary>
        /// Seconds to wait for the reply.
        /// </summary>
        public int TimeOut { get; set; }

        public NaServer(string host, int majorVersion, int minorVersion)
        {
            this.host = host;
            this.majorVersion = majorVersion;
            this.minorVersion = minorVersion;
        }

        public void SetAdminUser(string user, string password)
        {
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// Sends the element inside a netapp envelope and returns the reply's results element.
        /// </summary>
        public NaElement InvokeElem(NaElement request)
        {
            string url = string.Format("{0}://{1}:{2}{3}", TransportType == TRANSPORT_TYPE.HTTPS ? "https" : "http", host, Port, FILER_URL);
            XElement envelope = new XElement(API_NAMESPACE + "netapp",
                new XAttribute("version", majorVersion + "." + minorVersion),
                request.ToXElement(API_NAMESPACE));

            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeOut) })
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url))
            {
                message.Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));

                string reply;
                try
                {
                    using (HttpResponseMessage response = client.Send(message))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                            throw new NaAuthException("Authorization failed (HTTP 401)");
                        if (!response.IsSuccessStatusCode)
                            throw new NaProtocolException(string.Format("HTTP {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                        reply = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                    }
                }
                catch (TaskCanceledException e)
                {
                    throw new TimeoutException(string.Format(" after {0} s: {1}", TimeOut, e.Message), e);
                }
                catch (HttpRequestException e)
                {
                    throw new NaProtocolException(e.Message, e);
                }

                XElement results;
                try
                {
                    results = XElement.Parse(reply).Element(API_NAMESPACE + "results");
                }
                catch (XmlException e)
                {
                    throw new NaProtocolException("Reply is not XML: " + e.Message, e);
                }
                if (results == null)
                    throw new NaProtocolException("Reply holds no results element");

                NaElement result = NaElement.FromXElement(results);
                if (result.GetAttr("status") == "failed")
                    throw new NaApiFailedException(result.GetAttr("reason"));
                return result;
            }
        }
    }
}
