/*
 * Queries a storage system for the performance-object instances of one kind and prints them as XML
 * for a PRTG sensor. Main registers the command-line options on the shared config instance, parses
 * the arguments, then connects with basic authentication. It reads the system version first,
 * because the version decides which object name the "system" action asks for. Each returned
 * instance becomes an element named after the action, with Name and UUID children, built up in a
 * StringBuilder. Failures become a Prtg error object, and the finally block prints whichever of
 * the two holds output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lordalix.Xml;
using NetApp.Manage;
using NetAppUtils;

namespace Lordalix
{
    class Program
    {
        static void Main(string[] args)
        {
            StringBuilder sb = new StringBuilder();

            // Stays null on success; it is set only for argument errors, empty results or caught
            // exceptions, and is printed only when set.
            Prtg prtg = null;
            List<NaElement> attributes = new List<NaElement>();

            // The options must be registered before parseArguments runs. The integer items are
            // created with 443, 1 and 60 as their values, and Port is limited to the range 1 to
            // 65535.
            var arguments = Lordalix.Config.Config.Instance;
            arguments.Items.Add(new Lordalix.Config.ConfigItem("Host", "host", "The host address of the server", true));
            arguments.Items.Add(new Lordalix.Config.ConfigItem("User", "user", "The user to login", true));
            arguments.Items.Add(new Lordalix.Config.ConfigItem("Password", "password", "The password for login", true));
            arguments.Items.Add(new Lordalix.Config.ConfigItem("Action", "act", "The Action, the sensor is supposed to perform", true));
            arguments.Items.Add(new Lordalix.Config.ConfigItemInteger("Port", "port", "The port of the server", 443) { Minimum = 1, Maximum = 65535 });
            arguments.Items.Add(new Lordalix.Config.ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            arguments.Items.Add(new Lordalix.Config.ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));

            string failed;
            // When parsing fails, failed carries the message, only the error is printed and no
            // connection is attempted.
            if (!arguments.parseArguments(args, out failed))
            {
                // output error 
                prtg = new Lordalix.Xml.Prtg("Error " + failed, true);
                Console.WriteLine(prtg);
            }
            else
            {
                //setup

                Boolean legacyMode = false;
                var host = arguments["Host"] as string;
                var user = arguments["User"] as string;
                var pass = arguments["Password"] as string;
                var action = arguments["Action"] as string;
                var port = (Int32)arguments["port"];
                // Convert.ToBoolean returns true for any nonzero integer, so the value 1 selects
                // HTTPS and 0 selects HTTP.
                Boolean https = Convert.ToBoolean(arguments["https"]);
                var timeout = (Int32)arguments["Timeout"];
                
                try
                {
                    NaServer srv = new NaServer(host, 1, 21);
                    srv.ServerType = NaServer.SERVER_TYPE.FILER;

                    if (https)
                    {
                        srv.TransportType = NaServer.TRANSPORT_TYPE.HTTPS;
                    }
                    else
                    {
                        srv.TransportType = NaServer.TRANSPORT_TYPE.HTTP;
                    }
                    
                    // Port, authentication style and timeout are all set on the server object
                    // before the first InvokeElem call.
                    srv.Port = port;
                    srv.Style = NaServer.AUTH_STYLE.BASIC_AUTH;
                    srv.TimeOut = timeout;
                    //add authentication data
                    srv.SetAdminUser(user, pass);

                    NaElement versionQuery = new NaElement("system-get-version");
                    NaElement xo = srv.InvokeElem(versionQuery);
                    String version = xo.GetChildByName("version").GetContent();
                    // The generation, major and minor numbers are each read from
                    // version-tuple/system-version-tuple and parsed as integers.
                    int generation = NetAppUtils.Utils.Convert<int>(xo.GetChildByName("version-tuple").GetChildByName("system-version-tuple")
                        .GetChildByName("generation").GetContent());
                    int major = NetAppUtils.Utils.Convert<int>(xo.GetChildByName("version-tuple").GetChildByName("system-version-tuple")
                        .GetChildByName("major").GetContent());
                    int minor = NetAppUtils.Utils.Convert<int>(xo.GetChildByName("version-tuple").GetChildByName("system-version-tuple")
                        .GetChildByName("minor").GetContent());

                    //check version, that also aggregates prior to 8.3 are shown in "system" object
                    if (generation < 8 || (generation == 8 && major < 3))
                    {
                        // For example, a version tuple 8.2 sets this flag, so the "system" object
                        // is queried instead of "system:node"; 9.1 does not.
                        legacyMode = true;
                    }

                    // The request asks only for the name and uuid of each instance, through the
                    // desired-attributes/instance-info template.
                    NaElement xi = new NaElement("perf-object-instance-list-info-iter");

                    NaElement desiredAttributes = new NaElement("desired-attributes");
                    xi.AddChildElement(desiredAttributes);
                    NaElement instanceInfo = new NaElement("instance-info");
                    desiredAttributes.AddChildElement(instanceInfo);
                    instanceInfo.AddNewChild("name", "");
                    instanceInfo.AddNewChild("uuid", "");
                    // An action other than system, aggr or disk adds no objectname child, so the
                    // request is sent without one.
                    switch (action)
                    {
                        case "system":
                            if (legacyMode)
                            {
                                xi.AddNewChild("objectname", "system");
                            }
                            else
                            {
                                xi.AddNewChild("objectname", "system:node");
                            }
                            
                            break;
                        case "aggr":
                            xi.AddNewChild("objectname", "aggregate");
                            break;
                        case "disk":
                            xi.AddNewChild("objectname", "disk");
                            break;
                    }

                    NaElement output = srv.InvokeElem(xi);
                    // A missing num-records child counts as 0. The return still passes through
                    // finally, which prints this message; it is created without the error flag
                    // used in the catch blocks.
                    if (output.GetChildIntValue("num-records", 0) == 0)
                    {
                        prtg = new Prtg(string.Format("No \"{0}\" information available", action));
                        return;
                    }

                    // The loop below indexes this list from 0 up to num-records, so it relies on
                    // the list holding at least that many children.
                    attributes = output.GetChildByName("attributes-list").GetChildren();

                    if (output.GetChildIntValue("num-records", 0) == 0)
                        throw new Exception("Returned empty result list");
                    // build all the results
                    sb.Append("<PRTG>");
                    //add to sb the stat
                    for (int i = 0; i < output.GetChildIntValue("num-records", 0); i++)
                    {
                        // In legacy mode the uuid is written into both Name and UUID. For example,
                        // an instance with uuid "a1" yields
                        // <disk><Name>a1</Name><UUID>a1</UUID></disk> when the action is disk.
                        if (legacyMode)
                        {
                            // The action string is inserted unescaped as the element name, and the
                            // child contents are inserted as they are returned.
                            sb.Append("<" + action + "><Name>" + attributes[i].GetChildContent("uuid") + "</Name>" + "<UUID>" + attributes[i].GetChildContent("uuid") + "</UUID></" + action + ">");
                        }
                        else
                        {
                            // With a name "n1" and uuid "u1" under the aggr action, this appends
                            // <aggr><Name>n1</Name><UUID>u1</UUID></aggr>.
                            sb.Append("<" + action + "><Name>" + attributes[i].GetChildContent("name") + "</Name>" + "<UUID>" + attributes[i].GetChildContent("uuid") + "</UUID></" + action + ">");
                        }
                    }
                    sb.Append("</PRTG>");
                }
                catch (System.TimeoutException e)
                {
                    prtg = new Prtg("Timeout" + e.Message, true);
                }
                catch (NaAuthException e)
                {
                    prtg = new Prtg("Bad login/password " + e.Message, true);
                }
                catch (NaApiFailedException e)
                {
                    prtg = new Prtg("API failed (" + e.Message + ")", true);
                }
                catch (NaProtocolException e)
                {
                    prtg = new Prtg("Protocol Error " + e.Message, true);
                }
                catch (Exception e)
                {
                    // Catches everything else, including the "Returned empty result list"
                    // exception thrown above.
                    prtg = new Prtg("Error " + e.Message, true);
                }
                finally
                {
                    // write response
                    if (sb.Length > 0) {
                        Console.WriteLine(sb);
                    }
                    if (prtg != null)
                    {
                        Console.WriteLine(prtg);
                    }
                }
            }

        }
    }
}
