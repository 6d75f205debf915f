// Stand-in for the storage cluster, a device these machines lack: it serves the cluster's XML API
// (the calls the storage sensors Lordalix.Aggregate, .Node and .Instances make) over plain HTTP on
// 127.0.0.1, and answers from a plain XML data file that it reads again on every request.
// Start: Filer <port> [data file, default filer.xml beside the program]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Filer
{
    /// <summary>
    /// Answers posts of the storage cluster's XML API on one loopback HTTP path, reloading the data
    /// file per request. Answer checks Basic credentials against the file's user and password
    /// attributes, strips namespaces from the first child of the posted root, and hands that call
    /// to Invoke. Invoke chooses the reply by the call's element name and builds it from the file's
    /// data. Answer then puts the reply's elements into the API namespace and wraps them in a
    /// netapp root.
    /// </summary>
    class Program
    {
        static readonly XNamespace API_NAMESPACE = "http://www.netapp.com/filer/admin";

        static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "filer.xml");
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.MapPost("/servlets/netapp.servlets.admin.XMLrequest_filer", (HttpContext context) => Answer(context, dataFile));
            app.Run("http://127.0.0.1:" + args[0]);
        }

        static async Task Answer(HttpContext context, string dataFile)
        {
            XElement data = XElement.Load(dataFile);
            string login = Convert.ToBase64String(Encoding.UTF8.GetBytes(data.Attribute("user").Value + ":" + data.Attribute("password").Value));
            if (context.Request.Headers.Authorization != "Basic " + login)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            XElement request = (await XElement.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Elements().First();
            foreach (XElement element in request.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
            }

            XElement results = Invoke(request, data);
            foreach (XElement element in results.DescendantsAndSelf())
            {
                element.Name = API_NAMESPACE + element.Name.LocalName;
            }
            context.Response.ContentType = "text/xml";
            await context.Response.WriteAsync(new XElement(API_NAMESPACE + "netapp", new XAttribute("version", "1.21"), results).ToString());
        }

        static XElement Invoke(XElement request, XElement data)
        {
            XElement perfObject = data.Elements("perf-object").FirstOrDefault(o => o.Attribute("name").Value == (string)request.Element("objectname"));
            switch (request.Name.LocalName)
            {
                case "system-get-version":
                    return Passed(data.Element("version").Elements());

                // Unlike the real iter call, which pages by max-records and returns a next-tag,
                // this stub ignores any paging input and lists all aggregates in one reply.
                case "aggr-get-iter":
                    XElement desired = request.Element("desired-attributes")?.Element("aggr-attributes");
                    return List(data.Elements("aggr-attributes").Select(aggregate => Cut(aggregate, desired)));

                case "perf-object-instance-list-info-iter":
                    if (perfObject == null)
                        return ObjectNotFound(request);
                    return List(perfObject.Elements("instance").Select(instance =>
                        new XElement("instance-info", new XElement("name", (string)instance.Attribute("name")), new XElement("uuid", (string)instance.Attribute("uuid")))));

                case "perf-object-get-instances":
                    if (perfObject == null)
                        return ObjectNotFound(request);
                    string[] uuids = request.Descendants("instance-uuid").Select(uuid => uuid.Value).ToArray();
                    string[] counters = request.Descendants("counter").SelectMany(counter => counter.Value.Split(',')).ToArray();
                    return Passed(new XElement("instances", perfObject.Elements("instance")
                        .Where(instance => uuids.Contains((string)instance.Attribute("uuid")))
                        .Select(instance => new XElement("instance-data",
                            new XElement("name", (string)instance.Attribute("name")),
                            new XElement("uuid", (string)instance.Attribute("uuid")),
                            new XElement("counters", instance.Elements("counter")
                                .Where(counter => counters.Contains((string)counter.Attribute("name")))
                                .Select(counter => new XElement("counter-data", new XElement("name", (string)counter.Attribute("name")), new XElement("value", counter.Value))))))));

                default:
                    return Failed(13005, "Unable to find API: " + request.Name.LocalName);
            }
        }

        /// <summary>
        /// Keeps only the parts of a record that the desired-attributes template names, as the device
        /// does; a template element without children takes the whole part.
        /// </summary>
        static XElement Cut(XElement record, XElement desired)
        {
            if (desired == null || !desired.HasElements)
                return record;
            return new XElement(record.Name, record.Elements()
                .Where(part => desired.Element(part.Name) != null)
                .Select(part => Cut(part, desired.Element(part.Name))));
        }

        static XElement List(IEnumerable<XElement> records)
        {
            XElement list = new XElement("attributes-list", records);
            return Passed(list, new XElement("num-records", list.Elements().Count()));
        }

        static XElement ObjectNotFound(XElement request)
        {
            XElement name = request.Element("objectname");
            return Failed(13001, name == null ? "Missing input: objectname" : "Object \"" + name.Value + "\" was not found");
        }

        static XElement Passed(params object[] content)
        {
            return new XElement("results", new XAttribute("status", "passed"), content);
        }

        static XElement Failed(int errno, string reason)
        {
            return new XElement("results", new XAttribute("status", "failed"), new XAttribute("errno", errno), new XAttribute("reason", reason));
        }
    }
}
