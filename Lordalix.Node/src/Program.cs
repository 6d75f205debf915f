/*
 * Reads command-line options, connects to a NetApp storage node through the SDK's NaServer, and
 * prints one Prtg answer holding memory, uptime and CPU load. The release version decides between
 * the "system" and "system:node" performance objects, and whether memory is reported. The node
 * UUID comes from the options, or else from an instance-list query. CPU load needs two runs: the
 * busy and elapsed counters are kept in a per-sensor cache file, and each run compares its
 * readings with the ones stored by the run before.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NetApp.Manage;
using Lordalix.Xml;
using Lordalix.Config;
using System.IO;
using NetAppUtils;

namespace Lordalix
{
    class Program

    {
        /// <summary>
        /// These strings serve both as counter names in the performance reply and as keys in the
        /// sensor cache, so renaming one changes both lookups.
        /// </summary>
        private static readonly string PROC_BUSY = "total_processor_busy";
        private static readonly string ELAPSED_TIME = "cpu_elapsed_time";

        static void Main(string[] args)
        {
            Lordalix.Xml.Prtg answer;
            string node_uuid, node_name;
            List<NaElement> response = new List<NaElement>();
            List<ResultCounter> data = new List<ResultCounter>();

            bool debugging = false;

            // The options are registered on the shared Config instance first, then parsed from
            // args, then read back by name.
            Lordalix.Config.Config c = Lordalix.Config.Config.Instance;

            c.Items.Add(new ConfigItem("Host", "host", "The host address of the server", true));

            c.Items.Add(new ConfigItem("User", "user", "The user to login", true));

            c.Items.Add(new ConfigItem("Password", "password", "The password for login", true));

            // Port defaults to 443 and is bounded to 1–65535.
            c.Items.Add(new ConfigItemInteger("Port", "port", "The port of the server", 443)
            {
                Minimum = 1,
                Maximum = 65535
            });

            c.Items.Add(new ConfigItem("SensorID", "sensorid", "The ID of the sensor", true));

            c.Items.Add(new ConfigItem("NodeUUID", "nodeuuid", "Node UUID", false));

            // Read later through Convert.ToBoolean, so 0 selects HTTP and any other integer, such
            // as the default 1, selects HTTPS.
            c.Items.Add(new ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));

            c.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log", false));

            c.Items.Add(new ConfigItem("Cache", "cache", "Path to cache directory", true));

            c.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));

            string errorMessage;
            // On a parse failure, the error is printed in the same Prtg format as every other
            // outcome and nothing is contacted.
            if (!c.parseArguments(args, out errorMessage))
            {
                answer = new Lordalix.Xml.Prtg("Error " + errorMessage, true);
                Console.WriteLine(answer);

                return;
            }

            bool legacyMode = false;


            string hostname = c["Host"] as string;
            string username = c["User"] as string;
            string password = c["Password"] as string;
            int port = (int)c["port"];

            string sensorid = c["sensorid"] as string;
            bool secure = System.Convert.ToBoolean(c["https"]);
            string debugging_file = "";
            // Debug is optional, so the debug log is written only when a path was given.
            if (c["debug"] is string)
            {
                debugging_file = c["Debug"] as string;
                debugging = true;
            }

            string cache = c["Cache"] as string;

            int timeout = (int)c["Timeout"];

            try
            {
                // The two numbers are the API major and minor version handed to the SDK.
                NaServer na_server = new NaServer(hostname, 1, 21);

                na_server.ServerType = NaServer.SERVER_TYPE.FILER;
                if (secure) {
                    na_server.TransportType = NaServer.TRANSPORT_TYPE.HTTPS;
                }
                else {
                    na_server.TransportType = NaServer.TRANSPORT_TYPE.HTTP;
                }
                if (debugging) Utils.WriteDebug(debugging_file, "TransportType: " + na_server.TransportType.ToString() + "\n");
                na_server.Port = port;
                na_server.Style = NaServer.AUTH_STYLE.LOGIN_PASSWORD;
                na_server.TimeOut = timeout;
                // Login and password authentication uses the credentials from the options, and the
                // timeout applies to each InvokeElem call below.
                na_server.SetAdminUser(username, password);

                NaElement versionquery = new NaElement("system-get-version");
                NaElement xi_v = na_server.InvokeElem(versionquery);
                string version = xi_v.GetChildByName("version").GetContent();
                // Generation and major select the mode; minor is parsed but not used.
                int generation = Utils.Convert<int>(xi_v.GetChildByName("version-tuple").GetChildByName("system-version-tuple")
                    .GetChildByName("generation").GetContent());
                int major = Utils.Convert<int>(xi_v.GetChildByName("version-tuple").GetChildByName("system-version-tuple")
                    .GetChildByName("major").GetContent());
                int minor = Utils.Convert<int>(xi_v.GetChildByName("version-tuple").GetChildByName("system-version-tuple")
                    .GetChildByName("minor").GetContent());
                if (debugging) Utils.WriteDebug(debugging_file, version + "\n");
                // Releases before 8.3 use the "system" performance object and do not report
                // memory; everything below branches on this flag.
                if (generation < 8 || (generation == 8 && major < 3))
                {
                    legacyMode = true;
                    if (debugging) Utils.WriteDebug(debugging_file, "Switched to legacy mode major < 3.x \n");
                }


                // A UUID given in the options skips the discovery query below.
                if (c["NodeUUID"] is string)
                {
                    node_uuid = c["NodeUUID"] as string;
                }
                else
                {
                    // Only each instance's name and uuid are requested, from the object matching
                    // the mode.
                    NaElement nodeuuidquery = new NaElement("perf-object-instance-list-info-iter");
                    NaElement nodeuuiddesired = new NaElement("desired-attributes");
                    nodeuuidquery.AddChildElement(nodeuuiddesired);
                    NaElement instinfo = new NaElement("instance-info");
                    nodeuuiddesired.AddChildElement(instinfo);
                    instinfo.AddNewChild("name", "");
                    instinfo.AddNewChild("uuid", "");
                    if (legacyMode)
                    {
                        nodeuuidquery.AddNewChild("objectname", "system");
                    }
                    else
                    {
                        nodeuuidquery.AddNewChild("objectname", "system:node");
                    }

                    NaElement xi_instlist = na_server.InvokeElem(nodeuuidquery);
                    // With no instances there is no UUID to query, so the probe prints this error
                    // answer and exits.
                    if (xi_instlist.GetChildIntValue("num-records", 0) == 0)
                    {
                        Console.WriteLine(new Prtg("No server(s) information available", true));
                        return;
                    }
                    NaElement attrlist = xi_instlist
                        .GetChildByName("attributes-list");
                    // Only the first instance-info entry in the reply is used, so that node is the
                    // one measured.
                    NaElement instanceinfo = attrlist.GetChildByName("instance-info");
                    node_uuid = instanceinfo.GetChildContent("uuid");
                    node_name = instanceinfo.GetChildContent("name");
                }

                NaElement perfquery = new NaElement("perf-object-get-instances");
                NaElement counters = new NaElement("counters");
                perfquery.AddChildElement(counters);
                NaElement counter = new NaElement("counter");
                // All five counters go in one comma-separated content string inside a single
                // counter element. Memory is requested in both modes but read only outside legacy
                // mode.
                const string counterlist = "total_processor_busy,memory,uptime,cpu_elapsed_time,num_processors";


                counter.SetContent(counterlist);
                counters.AddChildElement(counter);

                // Limits the reply to the one node found or given above.
                NaElement instuuid = new NaElement("instance-uuids");
                perfquery.AddChildElement(instuuid);
                instuuid.AddNewChild("instance-uuid", node_uuid);
                if (legacyMode)
                {
                    perfquery.AddNewChild("objectname", "system");

                }
                else
                {
                    perfquery.AddNewChild("objectname", "system:node");
                }
                perfquery.AddNewChild("privilege-level","");

                NaElement perfresult = na_server.InvokeElem(perfquery);

                if (debugging)
                {
                    Utils.WriteDebug(debugging_file, perfresult.ToPrettyString(" "));
                }

                // A reply whose status is not "passed" gives an error answer, and no counters are
                // read.
                if (!perfresult.GetAttr("status").Equals("passed"))
                {
                    answer = new Prtg("error", true);
                }
                else
                {
                    answer = new Prtg("OK");


                   
                    
                    // Every returned counter is copied as a name and raw value pair, and the
                    // results below pick the ones they need from this list by name.
                    foreach (NaElement counterresult in perfresult.GetChildByName("instances").GetChildByName("instance-data")
                        .GetChildByName("counters").GetChildren())
                    {


                        data.Add(new ResultCounter(counterresult.GetChildContent("name"), counterresult.GetChildContent("value")));
                    }


                    if (!legacyMode)
                    {
                        double memory = Utils.Convert<double>(data.Find(result => result.Name == "memory").Result, "memory");
                        memory = memory * 1024 * 1024; //M to BYTE
                        answer.Results.Add(new Lordalix.Xml.Result("Memory", memory)
                        {
                            Unit = UnitType.BytesMemory,
                            DecimalMode = DecimalModeType.Auto
                        });
                    }
          

                    double uptime = Utils.Convert<double>(data.Find(result => result.Name == "uptime").Result, "uptime");
                    answer.Results.Add(new Lordalix.Xml.Result("Uptime", uptime)
                    {
                        Unit = UnitType.TimeSeconds,
                        DecimalMode = DecimalModeType.Auto
                    });
                    // The processor count divides the CPU figure below, giving an average across
                    // processors.
                    int processors = Utils.Convert<int>(data.Find(result => result.Name == "num_processors").Result, "num_processors");


                    double total_processor_busy = Utils.Convert<double>(data.Find(result => result.Name == PROC_BUSY).Result,
                        PROC_BUSY);
                    double cpu_elapsed_time = Utils.Convert<double>(data.Find(result => result.Name == ELAPSED_TIME).Result, ELAPSED_TIME);
                    // The cache is keyed by sensor id, so separate sensors keep separate
                    // baselines.
                    SensorSetting settingsCache = Utils.findCounterHistory(cache, "Cache of Sensor " + sensorid);
                    // Both counters are seeded with "0" only when neither exists, so the first run
                    // has a baseline that the check below treats as "no previous sample".
                    if (!settingsCache.CounterExists(PROC_BUSY) && !settingsCache.CounterExists(ELAPSED_TIME))
                    {
                        settingsCache.AddCounter(PROC_BUSY, "0");
                        settingsCache.AddCounter(ELAPSED_TIME, "0");
                    }

                    // A stored value of zero means no earlier reading exists, so the first run
                    // reports no CPU value and only saves its readings.
                    if (settingsCache.GetCounter<long>(PROC_BUSY) > 0 && settingsCache.GetCounter<long>(ELAPSED_TIME) > 0)
                    {

                        double last_total_processor_busy = settingsCache.GetCounter<double>(PROC_BUSY);
                        double last_cpu_elapsed_time = settingsCache.GetCounter<double>(ELAPSED_TIME);

                        // Busy time gained per unit of elapsed time, divided by the processor
                        // count and scaled to percent. For example, busy going from 1000 to 1300,
                        // elapsed from 500 to 800, and 2 processors gives 100 × (300 / 300 / 2) =
                        // 50.
                        double percent = 100 * ((total_processor_busy - last_total_processor_busy) / (cpu_elapsed_time - last_cpu_elapsed_time) / processors);


                        // Counters that fell (the node restarted) or an elapsed time that did not
                        // move give no usable sample, so no CPU value is reported.
                        if (total_processor_busy >= last_total_processor_busy && cpu_elapsed_time > last_cpu_elapsed_time)
                        {
                            answer.Results.Add(new Lordalix.Xml.Result("CPU", percent)
                            {
                                Unit = UnitType.Percent,
                                DecimalMode = DecimalModeType.Auto
                            });
                        }

                    }
                    // The current readings are saved on every successful pass, even when no CPU
                    // value was added, so after a restart the next run again has a valid baseline.
                    settingsCache.SetCounter(PROC_BUSY, total_processor_busy.ToString());
                    settingsCache.SetCounter(ELAPSED_TIME, cpu_elapsed_time.ToString());

                    

                }

            }
            catch (TimeoutException error)
            {
                answer = new Prtg("Timeout" + error.Message, true);
            }
            catch (NaAuthException error)
            {
                answer = new Prtg("Bad login/password " + error.Message, true);
            }
            catch (NaApiFailedException error)
            {
                answer = new Prtg("API failed (" + error.Message + ")", true);
            }
            catch (NaProtocolException error)
            {
                answer = new Prtg("Protocol Error " + error.Message, true);
            }
            catch (Exception error)
            {
                answer = new Prtg("Error " + error.Message, true);
            }

            // The debug log gets the same text that is printed to the console.
            if (debugging) Utils.WriteDebug(debugging_file, answer.ToString());

            Console.WriteLine(answer.ToString());
        }
    }
}
