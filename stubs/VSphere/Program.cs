// Stand-in for a vCenter/ESXi server, a server that commands other machines and can't be had here:
// it serves the SOAP calls that the virtualisation sensor GarvoTia makes, over HTTPS on 127.0.0.1 with
// the self-signed certificate beside it (cert.pem, key.pem: for 127.0.0.1 and localhost), and
// answers from a plain XML data file that it reads again on every request. Sessions live in memory.
// Start: VSphere <port> [data file, default vsphere.xml beside the program]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace VSphere
{
    /// <summary>
    /// Answers the virtualisation server's SOAP calls over HTTPS on the loopback address, reloading
    /// the data file per request. Answer strips namespaces from the first element of the SOAP body
    /// and reads the session id from the request cookie. Under the sessions lock, it lets
    /// RetrieveServiceContent and Login through without a session, and requires a known session for
    /// the other calls. A successful Login stores a random hex id with the user and sets it as the
    /// cookie. The reply is either a Fault string or a Response element named after the call, with
    /// the results under it.
    /// </summary>
    class Program
    {
        static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "vsphere.xml");
            X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"));
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(args[0]), listen => listen.UseHttps(certificate)));
            WebApplication app = builder.Build();
            app.MapGet("/sdk/vimServiceVersions.xml", () => Results.Content(new XElement("namespaces", new XElement("namespace",
                new XElement("name", "urn:vim25"), new XElement("version", XElement.Load(dataFile).Attribute("version").Value))).ToString(), "text/xml"));
            app.MapPost("/sdk", (HttpContext context) => Answer(context, XElement.Load(dataFile)));
            app.Run();
        }

        static async Task Answer(HttpContext context, XElement data)
        {
            XElement envelope = await XElement.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            XElement call = envelope.Elements().First(element => element.Name.LocalName == "Body").Elements().First();
            foreach (XElement element in call.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
            }
            string session = Regex.Match(context.Request.Headers.Cookie.ToString(), "vmware_soap_session=\"?([0-9a-f]+)").Groups[1].Value;

            IEnumerable<XElement> content = null;
            string fault = null;
            lock (sessions)
            {
                switch (call.Name.LocalName)
                {
                    case "RetrieveServiceContent":
                        content = new[] { new XElement("returnval",
                            Reference("rootFolder", "Folder", "group-d1"),
                            Reference("propertyCollector", "PropertyCollector", "propertyCollector"),
                            Reference("sessionManager", "SessionManager", "SessionManager"),
                            Reference("perfManager", "PerformanceManager", "PerfMgr")) };
                        break;

                    case "Login":
                        if ((string)call.Element("userName") != data.Attribute("user").Value || (string)call.Element("password") != data.Attribute("password").Value)
                        {
                            fault = Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
                            break;
                        }
                        session = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLower();
                        sessions[session] = data.Attribute("user").Value;
                        context.Response.Headers.SetCookie = "vmware_soap_session=\"" + session + "\"; Path=/; HttpOnly; Secure;";
                        content = new[] { UserSession(session) };
                        break;

                    default:
                        if (!sessions.ContainsKey(session))
                            fault = Fault("NotAuthenticated", "The session is not authenticated.");
                        else if (call.Name.LocalName == "Logout")
                            sessions.Remove(session);
                        else if (call.Name.LocalName == "RetrieveProperties")
                            content = RetrieveProperties(call.Element("specSet"), data, session, out fault);
                        else if (call.Name.LocalName == "QueryAvailablePerfMetric")
                            content = Entity(data, call.Element("entity").Value)?.Elements("metric").Select(metric =>
                                new XElement("returnval", new XElement("counterId", metric.Attribute("counterId").Value), new XElement("instance", metric.Attribute("instance").Value)));
                        else if (call.Name.LocalName == "QueryPerf")
                            content = new[] { QueryPerf(call.Element("querySpec"), data) };
                        else
                            fault = Fault("MethodNotFound", "Method " + call.Name.LocalName + " is not known.");
                        break;
                }
            }

            context.Response.ContentType = "text/xml; charset=utf-8";
            if (fault != null)
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            string body = fault ?? string.Format("<{0}Response xmlns=\"urn:vim25\">{1}</{0}Response>", call.Name.LocalName,
                string.Concat(content ?? new XElement[0]));
            await context.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<soapenv:Envelope xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\""
                + " xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n"
                + "<soapenv:Body>\n" + body + "\n</soapenv:Body>\n</soapenv:Envelope>");
        }

        /// <summary>
        /// The root folder with a traversal gives every object of the asked type with its name; any
        /// other object gives the property that the dotted path walks to.
        /// </summary>
        static IEnumerable<XElement> RetrieveProperties(XElement spec, XElement data, string session, out string fault)
        {
            // The real property collector accepts several property specs and object sets in one
            // call, with their own traversal rules. This stub reads only the first propSet, its
            // first pathSet and the first objectSet.
            fault = null;
            string type = spec.Element("propSet").Element("type").Value;
            string path = spec.Element("propSet").Element("pathSet").Value;
            XElement obj = spec.Element("objectSet").Element("obj");
            switch (obj.Attribute("type").Value)
            {
                case "Folder":
                    return data.Elements("entity").Where(entity => entity.Attribute("type").Value == type).Select(entity => Property(entity, "name"));
                case "SessionManager":
                    return new[] { ReturnVal(obj, path, UserSession(session).Elements()) };
                case "PerformanceManager":
                    return new[] { ReturnVal(obj, path, data.Element("counters").Elements()) };
            }
            XElement found = Entity(data, obj.Value);
            if (found == null)
                fault = Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created");
            return found == null ? null : new[] { Property(found, path) };
        }

        static XElement QueryPerf(XElement spec, XElement data)
        {
            // Answer passes only the first querySpec, and the reply gives one sample for each
            // asked metric. The real QueryPerf answers every querySpec in the call and can return
            // several samples over a time range.
            XElement entity = Entity(data, spec.Element("entity").Value);
            return new XElement("returnval", spec.Element("entity"),
                new XElement("sampleInfoCSV", "20," + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                spec.Elements("metricId").SelectMany(asked => entity.Elements("metric")
                    .Where(metric => metric.Attribute("counterId").Value == asked.Element("counterId").Value && metric.Attribute("instance").Value == asked.Element("instance").Value)
                    .Select(metric => new XElement("value",
                        new XElement("id", new XElement("counterId", metric.Attribute("counterId").Value), new XElement("instance", metric.Attribute("instance").Value)),
                        new XElement("value", metric.Value)))));
        }

        static XElement Entity(XElement data, string id)
        {
            return data.Elements("entity").FirstOrDefault(entity => entity.Attribute("id").Value == id);
        }

        static XElement Property(XElement entity, string path)
        {
            XElement value = path.Split('.').Aggregate(entity, (node, part) => node?.Element(part));
            return ReturnVal(new XElement("obj", new XAttribute("type", entity.Attribute("type").Value), entity.Attribute("id").Value), path, value?.Nodes());
        }

        static XElement ReturnVal(XElement obj, string path, object value)
        {
            return new XElement("returnval", obj, new XElement("propSet", new XElement("name", path), new XElement("val", value)));
        }

        static XElement Reference(string name, string type, string value)
        {
            return new XElement(name, new XAttribute("type", type), value);
        }

        static XElement UserSession(string session)
        {
            return new XElement("returnval", new XElement("key", session), new XElement("userName", sessions[session]));
        }

        static string Fault(string name, string text)
        {
            return string.Format("<soapenv:Fault><faultcode>ServerFaultCode</faultcode><faultstring>{0}</faultstring>"
                + "<detail><{1}Fault xmlns=\"urn:vim25\" xsi:type=\"{1}\"/></detail></soapenv:Fault>", text, name);
        }
    }
}
