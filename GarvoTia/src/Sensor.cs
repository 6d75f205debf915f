/*
 * Runs as a one-shot command-line sensor that queries a VMware server over its SOAP web service
 * (the /sdk endpoint) and prints one XML result document to standard output, then exits with a
 * status code. Main seeds the shared setting dictionary, parses arguments, connects and logs in,
 * and then dispatches to exactly one mode: session check, entity list, host health, VM/host
 * performance counters, or datastore capacity. Each mode fills the static output buffers
 * sXmlInput, sXmlSummary or sErrorMessage and ends in PrintOutput, which logs out if needed,
 * writes the XML and calls Environment.Exit. Every SOAP request goes through WebServiceCall, which
 * can also replay responses from a debug log. Service content, API versions, counter tables, query
 * results and the session cookie can be cached on disk in a session store for 20 minutes.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using System.Net;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading;
using System.Globalization;
using System.Diagnostics;

namespace GarvoTia
{
    /// <summary>
    /// Holds all sensor logic in one class; nearly all state lives in static fields, so only one
    /// sensor run per process is expected.
    /// </summary>
    class Sensor
    {
        /// <summary>
        /// Shared request builder reused by several query methods (getEntitySummary, getQueryPerf,
        /// getAvailablePerformanceMetrics, disconnect); each call replaces it with a new
        /// StringBuilder before appending, so no content leaks between requests.
        /// </summary>
        private StringBuilder soapBody;

        /// <summary>
        /// Captured when the type is first used; PrintOutput reports the elapsed seconds from it,
        /// and initLogFileName builds the log file name from its hour, minute, second and ticks.
        /// </summary>
        private static DateTime startTime = DateTime.Now;
        /// <summary>
        /// Switched on by the -debug argument or by a .debug file next to the executable; when
        /// false, LogMessageToFile writes nothing.
        /// </summary>
        private static bool debug = false;

        /// <summary>
        /// Parsing style and culture for the cpu.ready value and for formatting percentages, so the
        /// decimal separator in the output is always '.' whatever the machine's locale, e.g. 2.5
        /// and not 2,5.
        /// </summary>
        private NumberStyles style = NumberStyles.AllowDecimalPoint;
        private CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Central store for configuration and run state, keyed by strings such as "_moid" or
        /// "_sessionID", with boxed values that callers cast on read. setDefaultSettings must run
        /// first, since most readers cast setting[key] directly and an absent key would throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, object> setting = new Dictionary<string, object>();

        /// <summary>
        /// Fixed XML header and opening element; PrintOutput starts every output document with it
        /// and appends the closing element itself.
        /// </summary>
        private static string sXmlResult = "<?xml version='1.0' encoding='UTF-8' ?>\n" + "<prtg>\n";
        /// <summary>
        /// Accumulates the result XML fragments (channels or list entries) that PrintOutput writes
        /// when the exit code is below RESULT_CODE.ER.
        /// </summary>
        private static string sXmlInput = string.Empty;
        /// <summary>
        /// Text shown in the output's text element when PrintOutput is called with RESULT_CODE.ER
        /// or higher.
        /// </summary>
        private static string sErrorMessage = string.Empty;
        /// <summary>
        /// Text shown in the output's text element for non-error exit codes; starts as "OK" and is
        /// extended or replaced by the health and power-state logic.
        /// </summary>
        private static string sXmlSummary = "OK";

        /// <summary>
        /// Constant mixed into both hashing rounds of CalculateHashedPassword; changing it changes
        /// every stored hash, so cached session files no longer match and a new login follows.
        /// </summary>
        private const string _salt = "<salt>";

        /// <summary>
        /// Parallel to types: stats[j] and types[j] together form one counter name group.name, 17
        /// pairs in all (e.g. index 1 is cpu.ready). getAvailablePerformanceCounters keeps only
        /// server counters matching a pair, so both arrays must stay the same length and aligned.
        /// </summary>
        private static string[] stats = {
                                          "cpu", "cpu",
                                          "datastore", "datastore",
                                          "disk", "disk", "disk", "disk", "disk",
                                          "mem", "mem",
                                          "power",
                                          "net", "net", "net",
                                          "mem", "mem"
                                        };


        /// <summary>
        /// Counter name halves matching stats index by index; e.g. stats[11] "power" with types[11]
        /// "power" gives power.power, which is dropped for virtual machines.
        /// </summary>
        private static string[] types = {
                                           "usage", "ready",
                                           "totalReadLatency", "totalWriteLatency",
                                           "write", "read", "kernelLatency", "deviceLatency", "usage",
                                           "active", "consumed",
                                           "power",
                                           "usage", "received", "transmitted",
                                           "swapused", "vmmemctl"
                                         };

        /// <summary>
        /// Pairs a managed object's type with its identifier, as serialized in SOAP elements like
        /// &lt;_this type="PropertyCollector"&gt;value&lt;/_this&gt;.
        /// </summary>
        public class ManagedObjectReference
        {
            /// <summary>
            /// Object type used in the type attribute of _this, entity and obj elements, e.g.
            /// "HostSystem".
            /// </summary>
            public string type
            {
                get;
                set;
            }

            /// <summary>
            /// Server-side identifier written as element text, e.g. a MOID passed with -m.
            /// </summary>
            public string Value
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Order matters: defaults first, then arguments (which may already end the process via
        /// help, test or validation), then connect, then a single mode. Every mode ends in
        /// PrintOutput, which exits, so at most one branch actually finishes.
        /// </summary>
        public static void Main(string[] args)
        {
            Sensor GARNOVIOSensor = new Sensor();

            GARNOVIOSensor.setDefaultSettings();

            GARNOVIOSensor.CheckCommandLineArguments(args);

            try
            {
                // Reads API versions, service content and the cached session, and logs in only
                // when no session ID was cached; all later SOAP calls depend on the namespace and
                // session it leaves in setting.
                GARNOVIOSensor.connect();

                // Check mode (-c): verifies the session and exits with OK; nothing after this
                // branch runs because PrintOutput ends the process.
                if ((bool)setting["_check"])
                {
                    GARNOVIOSensor.checkSession();

                    GARNOVIOSensor.PrintOutput((int)RESULT_CODE.OK);
                }

                if ((bool)setting["_list"])
                {
                    // Stays empty for an -l value other than vm, host or datastore, which then
                    // sends an empty type in the RetrieveProperties request.
                    string entityType = string.Empty;

                    // Get VM List or Host List
                    switch ((string)setting["_entityType"])
                    {
                        case "vm":
                            entityType = "VirtualMachine";
                            break;

                        case "host":
                            entityType = "HostSystem";
                            break;

                        case "datastore":
                            entityType = "Datastore";
                            break;
                    }

                    // Prints the sorted name/ID list and exits.
                    GARNOVIOSensor.printListofVMOrHostNames(entityType);
                }
                else if ((bool)setting["_health"])
                {
                    // Get Health State Channel
                    GARNOVIOSensor.processHealthState((string)setting["_moid"]);
                }
                else if (string.IsNullOrEmpty((string)setting["_moid"]))
                {
                    // Reached when no -m/-o value was given but -h and -l were not used either;
                    // the error text goes into the output instead of any channels.
                    sErrorMessage = "MOID should not be empty";
                    GARNOVIOSensor.PrintOutput((int)RESULT_CODE.ER);
                }
                else
                {
                    // A MOID that starts or ends with "host" is treated as a host.
                    // printEntityCountersXml ends each of its paths in PrintOutput, so the VM test
                    // below is only reached for other MOIDs.
                    if (((string)setting["_moid"]).StartsWith("host") || ((string)setting["_moid"]).EndsWith("host"))
                    {
                        GARNOVIOSensor.printEntityCountersXml("HostSystem", false);
                    }

                    // Receives the parsed number for the VM test; only its round-trip comparison
                    // matters.
                    int num = 0;
                    // VM mode
                    if (((string)setting["_moid"]).StartsWith("vm-") || (int.TryParse((string)setting["_moid"], out num) && num.ToString().Equals((string)setting["_moid"])))
                    {
                        // A MOID counts as a VM when it starts with "vm-" or is a plain integer
                        // whose string form equals the input, e.g. "42" qualifies but "042" or
                        // "+42" do not; anything else is handled as a datastore.
                        GARNOVIOSensor.printEntityCountersXml("VirtualMachine", false);
                    }
                    else
                    {
                        //Datastore specific processing
                        GARNOVIOSensor.printDataStoreCounters();
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                // NullReferenceExceptions, such as XPath lookups that returned no node, get a
                // fixed generic message; the real message and stack trace go only to the debug
                // log.
                sErrorMessage = "An unknown error occurred. Please refer to https://support.example/knowledgebase/en/topic/56533 for further information.";
                GARNOVIOSensor.LogMessageToFile(ex.Message);
                GARNOVIOSensor.LogMessageToFile(ex.StackTrace, false, "######");
                GARNOVIOSensor.PrintOutput((int)RESULT_CODE.S_EXCEPTION);
            }
            catch (Exception ex)
            {
                // Any other exception shows its own message; both handlers exit with
                // RESULT_CODE.S_EXCEPTION through PrintOutput.
                sErrorMessage = ex.Message;
                GARNOVIOSensor.LogMessageToFile(ex.Message);
                GARNOVIOSensor.LogMessageToFile(ex.StackTrace, false, "######");
                GARNOVIOSensor.PrintOutput((int)RESULT_CODE.S_EXCEPTION);
            }
        }

        /// <summary>
        /// Builds performance channels for a VM or host identified by setting["_moid"]. Flow:
        /// counter tables, entity summary, available metrics, one QueryPerf call in CSV form, then
        /// per counter pick or average a value, derive percentage channels, and translate units. If
        /// no usable samples come back it falls back to power/connection-state handling. The health
        /// flag only selects the error text when no metrics are available.
        /// </summary>
        private void printEntityCountersXml(string entityType, bool health)
        {
            LogMessageToFile("Starting PerformanceCounter processing");

            // Stays empty unless the no-data fallback below reads a state; handlePowerOffState
            // treats an empty value as "look it up yourself".
            string powerState = "";
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = entityType;
            mor.Value = (string)setting["_moid"];

            // Service references come from the service content cached by connect, so connect must
            // have run first.
            ManagedObjectReference perfManagerRef = getServiceReference("perfManager");
            ManagedObjectReference propCollectorRef = getServiceReference("propertyCollector");

            // PerfByID maps counter key to "group.name" (e.g. "cpu.usage"); units maps the same
            // key to the server's unit key such as "percent" or "kiloBytes".
            Hashtable PerfByID, units;
            getAvailablePerformanceCounters(entityType, out PerfByID, out units);

            // Sampling interval in seconds from -i, default 20; it selects which stats interval
            // the server is asked for and scales the cpu.ready percentage.
            int intervalID = (int)setting["_interval"];

            LogMessageToFile(string.Format("PrintEntityCounters -> retrieving summary stats for entity {0}:{1}", mor.type, mor.Value));

            // Summary properties supply the quickStats, config, runtime and hardware values used
            // for the CPU and memory percentages and for power-state handling.
            XmlDocument entitySummary = getEntitySummary(mor, propCollectorRef);

            LogMessageToFile("PrintEntityCounters -> retrieved summary:");

            LogMessageToFile("PrintEntityCounters -> retrieving available Performance metrics");
            // Lists counterId/instance pairs the server can deliver for this entity and interval;
            // cached per MOID and interval in the session store.
            XmlDocument AvailablePerfMetrics = getAvailablePerformanceMetrics(mor, perfManagerRef, intervalID);
            // Each returnval node is one counterId/instance pair; zero means the entity has no
            // metrics for this interval.
            int numAvailablePerfMetrics = AvailablePerfMetrics.SelectNodes("//returnval").Count;
            LogMessageToFile(string.Format("PrintEntityCounters -> retrieved {0} available Performance counters:", numAvailablePerfMetrics));
            LogMessageToFile(AvailablePerfMetrics.InnerXml);

            // The null test follows SelectNodes on the same document, so only the count decides
            // this branch.
            if ((AvailablePerfMetrics != null) && (numAvailablePerfMetrics > 0))
            {
                if (debug)
                {
                    LogMessageToFile("PrintEntityCounters -> Available PerfMetricIDs and InstanceNames:", printDate: true, "");
                    StringBuilder output = new StringBuilder();
                    foreach (XmlNode node in AvailablePerfMetrics.SelectNodes("//returnval"))
                    {
                        output.Append(node.SelectSingleNode("counterId").InnerText + ": " + node.SelectSingleNode("instance").InnerText + Environment.NewLine);
                    }
                    LogMessageToFile(output.ToString(), false);
                }

                // mor is built locally above and never null, so this block always runs.
                if (mor != null)
                {
                    LogMessageToFile("PrintEntityCounters -> retrieving PerfStats");
                    // Requests only metric IDs that are both available for the entity and present
                    // in PerfByID, with one sample in CSV form.
                    XmlDocument results = getQueryPerf(mor, perfManagerRef, PerfByID, AvailablePerfMetrics, numAvailablePerfMetrics, intervalID);

                    int returnValCount = results.SelectNodes("//returnval/value").Count;
                    LogMessageToFile(string.Format("PrintEntityCounters -> retrieved {0} PerfStats:", returnValCount), printDate: true, "");
                    LogMessageToFile(results.InnerXml);

                    // Requires at least one value element and at least one sample that is not
                    // "-1"; otherwise the entity is treated as not delivering data and the
                    // power-state fallback runs.
                    if ((results != null) && (returnValCount > 0) && perfMetricAvailable(results))
                    {
                        // Maps channel name to its finished result XML; Dictionary.Add throws on a
                        // repeated name, so each channel name may be produced only once per run.
                        Dictionary<string, string> channels = new Dictionary<string, string>();

                        foreach (DictionaryEntry pair in PerfByID)
                        {
                            LogMessageToFile(string.Format("PrintEntityCounters _> Processing values for {0} (id:{1})", pair.Value, pair.Key));

                            // Set to false when a channel has already been written by special
                            // handling (cpu.ready), so translateUnits does not add a second raw
                            // channel.
                            bool valueProcessingDone = true;
                            string valueProcessed = string.Empty;
                            // Passed to translateUnits as the float flag: 1 when the value may
                            // have decimals (averages and percentages), 0 for raw integers.
                            int calculateAverage = 0;

                            // filter1 finds every instance of this counter; filter2 finds only the
                            // roll-up instance whose instance name is empty, which represents the
                            // whole entity.
                            string filter1 = string.Format("//returnval/value/id[counterId={0}]", pair.Key);
                            string filter2 = string.Format("//returnval/value/id[counterId={0} and instance[string-length(text()) = 0]]", pair.Key);

                            XmlNodeList perfEntityFiltered = results.SelectNodes(filter1);
                            XmlNodeList perfEntityFilteredWithoutInstance = results.SelectNodes(filter2);

                            // The counter is known to the server but was not returned for this
                            // entity, e.g. a disk counter on an entity without that instance, so
                            // it is skipped.
                            if (perfEntityFiltered.Count == 0)
                            {
                                LogMessageToFile(string.Format("no perfEntity found for id {0}", pair.Key));

                                continue;
                            }

                            // Exactly one roll-up: its CSV value string, e.g. "1520", is used as
                            // is; with maxSample 1 it usually holds one sample.
                            if (perfEntityFilteredWithoutInstance.Count == 1)
                            {
                                valueProcessed = perfEntityFilteredWithoutInstance[0].ParentNode.SelectSingleNode(".//value").InnerText;
                            }
                            else if (perfEntityFilteredWithoutInstance.Count == 0)
                            {
                                // No roll-up: average over instances. Each instance's CSV text is
                                // first averaged by parseDataAndCalculateAvg, then the results are
                                // averaged, e.g. instances "10,20" and "30" give 15 and 30, so 45
                                // / 2 = 22.5.
                                LogMessageToFile(string.Format("no unnamed instance (roll-up) found for CounterID {0}, calculating average manually...", pair.Key));

                                long aggregated = 0;
                                float number = 0;
                                foreach (XmlNode node in perfEntityFiltered)
                                {
                                    aggregated += parseDataAndCalculateAvg(node.ParentNode.SelectSingleNode(".//value").InnerText);
                                    number++;
                                }
                                // Dividing by the float count makes this a floating-point
                                // division, so 45 / 2 yields 22.5 rather than 22.
                                float avg = aggregated / number;
                                valueProcessed = avg.ToString();
                                calculateAverage = 1;
                            }
                            else
                            {
                                // Several roll-ups leave valueProcessed empty; translateUnits then
                                // writes an empty or zero value for the channel.
                                LogMessageToFile(string.Format("multiple unnamed instances (roll-ups) found for CounterID {0}", pair.Key));
                            }

                            // Display name for known counters, e.g. "cpu.usage" becomes "CPU
                            // usage"; unknown ones such as disk.kernelLatency keep their raw
                            // group.name as the channel name.
                            string channel = getPerformanceCounter((string)pair.Value);
                            LogMessageToFile("PrintEntityCounters_retrievedDedicatedPerformanceCounter: " + channel);

                            if (channel == null)
                            {
                                channel = (string)pair.Value;
                            }
                            // CPU usage is computed from the summary rather than the sample:
                            // percent = used MHz / (capacity MHz / 100), e.g. 1500 / (6000 / 100)
                            // = 25. The result still passes through translateUnits and becomes the
                            // "CPU usage" channel that ConstructXMLTree requires.
                            if (pair.Value.ToString() == "cpu.usage")
                            {
                                double maxCpuUsage = 0;
                                double overAllCpuUsage = 0;

                                if (entityType.Equals("VirtualMachine"))
                                {
                                    // A missing overallCpuUsage yields 0 percent rather than an
                                    // error.
                                    XmlNode overallCpuUsage = entitySummary.SelectSingleNode("//quickStats/overallCpuUsage");
                                    if (overallCpuUsage != null)
                                    {
                                        overAllCpuUsage = Convert.ToInt32(overallCpuUsage.InnerText);
                                    }
                                    else
                                    {
                                        overAllCpuUsage = 0;
                                    }

                                    // runtime/maxCpuUsage is the VM's CPU ceiling in MHz; when
                                    // absent, the capacity is rebuilt from the vCPU count and the
                                    // host's clock below.
                                    XmlNode maxCpuUsageVM = entitySummary.SelectSingleNode("//runtime/maxCpuUsage");
                                    if (maxCpuUsageVM != null)
                                    {
                                        LogMessageToFile("PrintEntityCounters Processed cpu_usage VM");

                                        maxCpuUsage = Convert.ToInt32(maxCpuUsageVM.InnerText);
                                    }
                                    else
                                    {
                                        LogMessageToFile("PrintEntityCounters Processing cpu_usage fall-back");

                                        // Fallback capacity = numCpu × host cpuMhz, e.g. 4 vCPUs
                                        // on a 2400 MHz host give 9600 MHz; the host query is
                                        // cached per host MOID.
                                        double numCpu = Convert.ToInt32(entitySummary.SelectSingleNode("//config/numCpu").InnerText);
                                        string hostMoid = entitySummary.SelectSingleNode("//runtime/host").InnerText;

                                        XmlDocument hostSummary = getHostSummaryHardwareCpuMhz(hostMoid, propCollectorRef);

                                        LogMessageToFile("PrintEntityCounters Processing cpu_usage fall-back request");

                                        double cpuMhz = Convert.ToInt32(hostSummary.SelectSingleNode("//val").InnerText);
                                        maxCpuUsage = numCpu * cpuMhz;
                                    }

                                    LogMessageToFile("PrintEntityCounters_calculatedCpuUsage");
                                }
                                else if (entityType.Equals("HostSystem"))
                                {
                                    // Host capacity = per-core MHz × core count, e.g. 2400 × 16 =
                                    // 38400 MHz.
                                    int cpuMhz = Convert.ToInt32(entitySummary.SelectSingleNode("//hardware/cpuMhz").InnerText);
                                    int numCpuCores = Convert.ToInt32(entitySummary.SelectSingleNode("//hardware/numCpuCores").InnerText);
                                    maxCpuUsage = cpuMhz * numCpuCores;
                                    overAllCpuUsage = Convert.ToInt32(entitySummary.SelectSingleNode("//quickStats/overallCpuUsage").InnerText);

                                    LogMessageToFile("PrintEntityCounters Processed cpu_usage host");
                                }
                                else
                                {
                                    // Only reached for entity types other than VM and host;
                                    // overall usage stays 0 here, so the percentage computes to 0.
                                    maxCpuUsage = Convert.ToInt64(valueProcessed);
                                }

                                double perc = overAllCpuUsage / (maxCpuUsage / 100);

                                perc = Math.Round(perc, 2);

                                // Formatted with the en-US culture so the decimal separator is
                                // '.', e.g. "25.37".
                                valueProcessed = perc.ToString(culture);
                                calculateAverage = 1;
                            }
                            else if (pair.Value.ToString() == "mem.consumed")
                            {
                                // Adds an extra percentage channel; valueProcessingDone stays
                                // true, so the raw "Memory consumed" channel in kilobytes is added
                                // too.
                                if (entityType.Equals("VirtualMachine"))
                                {
                                    long memSize = Convert.ToInt64(entitySummary.SelectSingleNode("//config/memorySizeMB").InnerText);
                                    // memorySizeMB × 10.24 is one percent of the VM's memory in
                                    // kilobytes, e.g. 4096 MB → 41943.04 KB, so a consumed value
                                    // of 2097152 KB gives 50 percent.
                                    double perc = parseDataAndCalculateAvg(valueProcessed) / ((float)memSize * 10.24);
                                    perc = Math.Round(perc, 2);
                                    string channelXml = string.Empty;

                                    channelXml = "\t<result>\n" +
                                                    "\t\t<channel>Memory consumed (Percent)</channel>\n" +
                                                    "\t\t<unit>Percent</unit>\n" +
                                                    "\t\t<float>1</float>\n" +
                                                    "\t\t<value>" + perc.ToString(culture) + "</value>\n" +
                                                    "\t</result>\n";

                                    channels.Add("Memory consumed (Percent)", channelXml);
                                }
                                else if (entityType.Equals("HostSystem"))
                                {
                                    // Host memorySize is in bytes: bytes / 100 is one percent, and
                                    // the kilobyte sample times 1024 converts to bytes, e.g.
                                    // 4194304 KB of 8589934592 bytes gives 50 percent.
                                    long memSize = Convert.ToInt64(entitySummary.SelectSingleNode("//hardware/memorySize").InnerText);
                                    double perc = (parseDataAndCalculateAvg(valueProcessed) / ((float)memSize / 100)) * 1024;
                                    perc = Math.Round(perc, 2);
                                    string channelXml = string.Empty;

                                    channelXml = "\t<result>\n" +
                                                    "\t\t<channel>Memory consumed (Percent)</channel>\n" +
                                                    "\t\t<unit>Percent</unit>\n" +
                                                    "\t\t<float>1</float>\n" +
                                                    "\t\t<value>" + perc.ToString(culture) + "</value>\n" +
                                                    "\t</result>\n";

                                    channels.Add("Memory consumed (Percent)", channelXml);
                                }
                            }
                            else if (pair.Value.ToString() == "cpu.ready")
                            {
                                // cpu.ready is a summed ready time; it is converted to a
                                // percentage of the interval instead of being shown raw.
                                LogMessageToFile(string.Format("Calculating CPU ready from {0}", valueProcessed));

                                string channelXml = string.Empty;

                                if (valueProcessed != null)
                                {
                                    // Commas become dots so a value like "1,5" parses under the
                                    // en-US culture with AllowDecimalPoint.
                                    valueProcessed = valueProcessed.Replace(",", ".");
                                    float rawReadyValue;

                                    if (float.TryParse(valueProcessed, style, culture, out rawReadyValue))
                                    {
                                        float perc = 0;

                                        // For an API major version below 5 the value is used as
                                        // already expressed in percent; otherwise milliseconds of
                                        // ready time are divided by the interval length: 400 ms
                                        // over 20 s gives 400 / 20000 × 100 = 2 percent.
                                        if (int.Parse(((string)setting["_apiVersion"]).Split('.')[0], culture) < 5)
                                        {
                                            perc = rawReadyValue;
                                        }
                                        else
                                        {
                                            perc = (rawReadyValue / (intervalID * 1000)) * 100;
                                        }

                                        channelXml = "\t<result>\n" +
                                                        "\t\t<channel>CPU ready (Percent)</channel>\n" +
                                                        "\t\t<unit>Percent</unit>\n" +
                                                        "\t\t<float>1</float>\n" +
                                                        "\t\t<value>" + perc.ToString(culture) + "</value>\n" +
                                                        "\t</result>\n";
                                        // The dictionary key differs from the channel text inside
                                        // the XML; only the key is used for uniqueness and
                                        // ordering by ConstructXMLTree.
                                        channels.Add("CPU Ready (Percent)", channelXml);

                                        calculateAverage = 1;
                                        // Prevents translateUnits from adding a second, raw
                                        // cpu.ready channel; if parsing fails this stays true and
                                        // the raw value is written instead.
                                        valueProcessingDone = false;
                                    }
                                }
                            }

                            if (valueProcessingDone)
                            {
                                // Looks up the unit by counter key; the returned dictionary is the
                                // same instance with one more channel added.
                                channels = translateUnits(channels, channel, (string)units[pair.Key], valueProcessed, calculateAverage);
                            }

                            LogMessageToFile("PrintEntityCounters_translatedUnits");
                        }
                        // Writes "CPU usage" first and the other channels after it; a missing CPU
                        // channel ends the run with an error instead.
                        ConstructXMLTree(channels, true);
                        LogMessageToFile("PrintEntityCounters_constructedXmlTree");
                        PrintOutput((int)RESULT_CODE.OK);
                        return;
                    }

                    // Reached when values exist but every sample is "-1", which the entity reports
                    // while it produces no data.
                    LogMessageToFile("PrintEntityCounters no performance-counters, falling back to power-off-state-handling");
                    bool notRunning = false;
                    bool suspended = false;
                    //nothing found, falling back
                    if (entityType.Equals("VirtualMachine"))
                    {
                        // VM states poweredOff and suspended are expected no-data states; anything
                        // else ends in the error below.
                        powerState = entitySummary.SelectSingleNode("//runtime/powerState").InnerText;
                        notRunning = powerState.Equals("poweredOff");
                        suspended = powerState.Equals("suspended");
                    }
                    else if (entityType.Equals("HostSystem"))
                    {
                        // For hosts the connection state is checked instead; only notResponding
                        // counts as not running here.
                        powerState = entitySummary.SelectSingleNode("//runtime/connectionState").InnerText;
                        if (powerState.Equals("notResponding"))
                        {
                            notRunning = true;
                        }
                    }

                    // handlePowerOffState writes placeholder channels and the alarm-dependent
                    // status, then exits.
                    if (notRunning || suspended)
                    {
                        handlePowerOffState(mor, entitySummary, powerState);
                    }
                    else
                    {
                        // if neither is true... there might be wrong instance names or eventually no counter at all
                        sErrorMessage = "Performance statistics not available for this entity!";
                        // Exits with an error when the entity is running but produced no samples.
                        PrintOutput((int)RESULT_CODE.ER);
                    }
                }
            }
            else
            {
                //error or exit
                if (health)
                {
                    // Only used when the method is called with health set; the shown callers pass
                    // false.
                    sErrorMessage = "Health statistics not available for this Host!";
                    PrintOutput((int)RESULT_CODE.ER);
                }
                else
                {
                    // No metrics at all for this interval is treated like a stopped entity;
                    // powerState is empty here, so handlePowerOffState reads the state itself.
                    handlePowerOffState(mor, entitySummary, powerState);
                }
            }
        }

        /// <summary>
        /// Turns a stopped, suspended, disconnected or standby entity into a status plus
        /// zero-valued placeholder channels, so the monitoring side keeps its channel set. For VMs
        /// the -a alarm setting chooses OK, warning or error; for hosts standby and maintenance
        /// give warnings and all else an error. Ends in PrintOutput.
        /// </summary>
        public void handlePowerOffState(ManagedObjectReference mor, XmlDocument entitySummary, string powerState)
        {
            if (mor != null)
            {
                bool isVM = false;

                // An empty powerState means the caller did not read it; VMs take it from the
                // summary already fetched.
                if (mor.type.Equals("VirtualMachine"))
                {
                    isVM = true;

                    if (powerState.Equals(""))
                    {
                        powerState = entitySummary.SelectSingleNode("//runtime/powerState").InnerText;
                    }
                }
                else
                {
                    // Hosts re-query their summary, then prefer powerState "standBy" and otherwise
                    // use the connection state.
                    if (powerState.Equals(""))
                    {
                        ManagedObjectReference propCollectorRef = getServiceReference("propertyCollector");
                        entitySummary = getEntitySummary(mor, propCollectorRef, "vim25");

                        if (entitySummary.SelectSingleNode("//runtime/powerState").InnerText.Equals("standBy"))
                        {
                            powerState = "standBy";
                        }
                        else
                        {
                            powerState = entitySummary.SelectSingleNode("//runtime/connectionState").InnerText;
                        }
                    }
                }

                // Added to the CPU usage placeholder channel when the result should carry a
                // warning flag.
                string warningTag = "";

                if (isVM)
                {
                    // The -a value ("ignore" by default); the default case below can override it
                    // with "error".
                    string alarm = (string)setting["_alarm"];
                    string powerOffInfo = "";
                    // Known stop states keep the configured alarm; other states are examined in
                    // the default branch.
                    switch (powerState)
                    {
                        case "poweredOff":
                            powerOffInfo = "The Virtual Machine is powered Off";
                            break;

                        case "suspended":
                            powerOffInfo = "The Virtual Machine is suspended";
                            break;
                        // Used when the caller passed a state that is not poweredOff or suspended,
                        // e.g. a host-style value, so the VM's own power and connection state
                        // decide.
                        default:

                            // Checked in order: powered off, suspended, disconnected, powered on
                            // without data, unknown; the last three force the alarm to "error".
                            if (entitySummary.SelectSingleNode("//runtime/powerState").InnerText.Equals("poweredOff"))
                            {
                                powerOffInfo = "The Virtual Machine is powered Off";
                            }
                            else if (entitySummary.SelectSingleNode("//runtime/powerState").InnerText.Equals("suspended"))
                            {
                                powerOffInfo = "The Virtual Machine is suspended";
                            }
                            else if (entitySummary.SelectSingleNode("//runtime/connectionState").InnerText.Equals("disconnected"))
                            {
                                alarm = "error";
                                powerOffInfo = "The Virtual Machine is disconnected";
                            }
                            else if (entitySummary.SelectSingleNode("//runtime/powerState").InnerText.Equals("poweredOn"))
                            {
                                alarm = "error";
                                powerOffInfo = "The Virtual Machine is powered on but is not submitting performance-data to the host-system, check management-services manually!";
                            }
                            else
                            {
                                alarm = "error";
                                powerOffInfo = "An unknown error occurred while retrieving data";
                            }
                            break;
                    }

                    // An alarm value other than ignore, warn or error leaves the status OK and the
                    // summary unchanged.
                    int status = (int)RESULT_CODE.OK;

                    try
                    {
                        switch (alarm)
                        {
                            // "ignore" keeps OK and appends the reason, e.g. "OK (The Virtual
                            // Machine is powered Off)".
                            case "ignore":
                                status = (int)RESULT_CODE.OK;
                                sXmlSummary = sXmlSummary + " (" + powerOffInfo + ")";
                                break;

                            // "warn" returns a warning status, flags the CPU placeholder channel
                            // and replaces the summary with the reason.
                            case "warn":
                                status = (int)RESULT_CODE.WA;
                                warningTag = "\t\t\t" + "<warning>1</warning>" + "\n";
                                sXmlSummary = powerOffInfo;
                                break;

                            // "error" shows the reason as the error text; PrintOutput then omits
                            // the placeholder channels.
                            case "error":
                                sErrorMessage = powerOffInfo;
                                status = (int)RESULT_CODE.ER;
                                break;
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Environment.Exit((int)RESULT_CODE.ER);
                    }

                    // append dummy XML-Data with alarm-handling
                    sXmlInput += dummyXmlForPoweredOffState(mor.type, warningTag);
                    // Placeholders are appended just before this call; with an error status
                    // PrintOutput prints only the error element and text.
                    PrintOutput(status);
                }
                else
                {
                    // Hosts default to error; only standby and maintenance mode lower the status
                    // to a warning with placeholders.
                    int status = (int)RESULT_CODE.ER;
                    if (powerState.Equals("standBy"))
                    {
                        warningTag = "\t\t\t" + "<warning>1</warning>" + "\n";
                        sXmlInput += dummyXmlForPoweredOffState(mor.type, warningTag);
                        sXmlSummary = "The Host is in standby mode";
                        status = (int)RESULT_CODE.WA;
                    }
                    else if (entitySummary.SelectSingleNode("//runtime/inMaintenanceMode").InnerText.Equals("true"))
                    {
                        warningTag = "\t\t\t" + "<warning>1</warning>" + "\n";
                        sXmlInput += dummyXmlForPoweredOffState(mor.type, warningTag);
                        sXmlSummary = "The Host is in maintenance mode";
                        status = (int)RESULT_CODE.WA;
                    }
                    else if (entitySummary.SelectSingleNode("//runtime/connectionState").InnerText.Equals("notResponding"))
                    {
                        // notResponding and the final case keep the error status, so no
                        // placeholder channels are printed.
                        sErrorMessage = "The Host is not responding";
                    }
                    else
                    {
                        sErrorMessage = "The Host is powered off or the management service is not running properly, check manually!";
                    }

                    // exit GARNOVIO
                    PrintOutput(status);
                }
            }
        }

        /// <summary>
        /// Produces capacity channels for the datastore in setting["_moid"] from its summary: free
        /// space and provisioning as percentages, raw byte counts, and an accessibility state, then
        /// exits with OK.
        /// </summary>
        private void printDataStoreCounters()
        {
            ManagedObjectReference mor = new ManagedObjectReference();
            mor.type = "Datastore";
            mor.Value = (string)setting["_moid"];

            ManagedObjectReference propCollectorRef = getServiceReference("propertyCollector");

            // One RetrieveProperties call for the summary supplies capacity, freeSpace,
            // uncommitted and accessible.
            XmlDocument dataStoreProperties = getEntitySummary(mor, propCollectorRef);

            Dictionary<string, string> channels = new Dictionary<string, string>();

            if (dataStoreProperties.InnerXml != null)
            {
                // Missing nodes leave these defaults: 0 bytes and not accessible.
                long capacity = 0;
                long freeSpace = 0;
                long uncommitted = 0;
                bool accessible = false;

                XmlNode capacityNode = dataStoreProperties.SelectSingleNode("//capacity");
                if (capacityNode != null)
                {
                    capacity = Convert.ToInt64(capacityNode.InnerText);
                }

                XmlNode freeSpaceNode = dataStoreProperties.SelectSingleNode("//freeSpace");
                if (freeSpaceNode != null)
                {
                    freeSpace = Convert.ToInt64(freeSpaceNode.InnerText);
                }

                XmlNode uncommittedNode = dataStoreProperties.SelectSingleNode("//uncommitted");
                if (uncommittedNode != null)
                {
                    uncommitted = Convert.ToInt64(uncommittedNode.InnerText);
                }

                XmlNode accessibleNode = dataStoreProperties.SelectSingleNode("//accessible");
                if (accessibleNode != null)
                {
                    accessible = Convert.ToBoolean(accessibleNode.InnerText);
                }

                // Free percentage = free / capacity × 100, rounded to 3 places; e.g. 250 of 1000
                // gives 25.
                double freeSpacePercentage = Math.Round(((float)freeSpace / (float)capacity) * 100, 3);
                // Provisioned percentage counts used space plus space promised to thin disks:
                // (1000 − 250 + 100) / 1000 × 100 = 85, so it can exceed 100 when overcommitted.
                double totalProvisioned = Math.Round(((float)(capacity - freeSpace + uncommitted) / (float)capacity) * 100, 3);

                // "perc" is this method's own unit key; translateUnits maps it to the output unit
                // "percent" with float 1, while byte values go out as integers.
                channels = translateUnits(channels, "Free Space", "perc", freeSpacePercentage.ToString(culture), 1);
                channels = translateUnits(channels, "Free Bytes", "BytesFile", freeSpace.ToString(), 0);
                channels = translateUnits(channels, "Total Provisioned", "perc", totalProvisioned.ToString(culture), 1);
                channels = translateUnits(channels, "Uncommitted Bytes", "BytesFile", uncommitted.ToString(), 0);
                channels = translateUnits(channels, "Available Capacity", "BytesFile", capacity.ToString(), 0);

                // Lookup values for the yes/no table: 1 for accessible, 2 for not accessible.
                string isAccessible = accessible ? "1" : "2";
                string channelXml = "\t<result>\n" +
                                            "\t\t<channel>Accessible</channel>\n" +
                                            "\t\t<unit>Custom</unit>\n" +
                                            "\t\t<value>" + isAccessible + "</value>\n" +
                                            "\t\t<ValueLookup>prtg.standardlookups.yesno.stateyesok</ValueLookup>\n" +
                                            "\t</result>\n";
                channels.Add("Accessible", channelXml);
                // checkCpu false, since datastores have no CPU usage channel.
                ConstructXMLTree(channels, false);
            }

            PrintOutput((int)RESULT_CODE.OK);
        }

        /// <summary>
        /// Maps a unit key to the output format's unit tags and builds one result element, adding
        /// it to channels under the channel name, which therefore must be new. Unknown units become
        /// a custom unit carrying the original unit string and the untouched value.
        /// </summary>
        private Dictionary<string, string> translateUnits(Dictionary<string, string> channels, string channel, string unit, string data, int isFloat)
        {

            string prtgUnit;
            string prtgData = "";
            string prtgVolumeSize = "";
            string prtgChannel = "";
            string prtgWarning = "";
            // Set when the output unit is not a built-in one; the result then uses Custom with a
            // CustomUnit tag.
            bool resultIsCustom = false;

            // better translation
            switch (unit)
            {
                // Throughput is reported by its averaged value times 1024, e.g. "100" becomes
                // 102400; channel names decide between network and disk units.
                case "kiloBytesPerSecond":
                    if (channel.StartsWith("Network"))
                    {
                        prtgUnit = "SpeedNet";
                        prtgVolumeSize = "\t\t<VolumeSize>KiloBit</VolumeSize>\n";
                    }
                    else if (channel.StartsWith("Disk"))
                    {
                        prtgUnit = "SpeedDisk";
                        prtgVolumeSize = "\t\t<VolumeSize>MegaBit</VolumeSize>\n";
                    }
                    else
                    {
                        // Neither a network nor a disk channel, so it is shown with a custom unit
                        // and the raw value.
                        resultIsCustom = true;
                        prtgUnit = unit;
                    }
                    prtgData = (parseDataAndCalculateAvg(data) * 1024).ToString();
                    break;

                // Latency values pass through unchanged as response times.
                case "millisecond":
                    prtgUnit = "TimeResponse";
                    prtgData = data;
                    break;
                // Byte counts from printDataStoreCounters pass through with a Byte volume size.
                case "BytesFile":
                    prtgVolumeSize = "\t\t<VolumeSize>Byte</VolumeSize>\n";
                    prtgUnit = "BytesFile";
                    prtgData = data.ToString();
                    break;
                // Memory values are averaged and multiplied by 1024, e.g. "2048" becomes 2097152,
                // tagged with a KiloByte volume size.
                case "kiloBytes":
                    prtgVolumeSize = "\t\t<VolumeSize>KiloByte</VolumeSize>\n";
                    prtgUnit = "BytesMemory";
                    prtgData = (parseDataAndCalculateAvg(data) * 1024).ToString();
                    break;
                // Server percentages (e.g. CPU usage after the calculation in
                // printEntityCountersXml) use the CPU unit.
                case "percent":
                    prtgUnit = "CPU";
                    prtgData = data;
                    break;
                // Datastore percentages computed locally use the plain percent unit.
                case "perc":
                    prtgUnit = "percent";
                    prtgData = data;
                    break;
                // Power values keep "watt" as unit and value; the non-custom branch writes it in
                // the unit tag.
                case "watt":
                    prtgUnit = unit;
                    prtgData = data;
                    break;
                // Leaves prtgData empty; the custom branch below writes the original data instead.
                default:
                    resultIsCustom = true;
                    prtgUnit = unit;
                    break;
            }

            LogMessageToFile(string.Format("Translated for channel {0}: units from {1} to {2}, value from {3} to {4}", channel, unit, prtgUnit, data, prtgData));

            // With -a=warn every translated channel carries a warning flag.
            if (((string)setting["_alarm"]).Equals("warn"))
            {
                prtgWarning = "\t\t" + "<warning>1</warning>" + "\n";
            }

            prtgChannel = "\t<result>\n";
            // Custom results output the raw data, not prtgData, together with the original unit
            // text.
            if (resultIsCustom)
            {
                prtgChannel += "\t\t<channel>" + channel + "</channel>\n" +
                               "\t\t<unit>Custom</unit>\n" +
                               "\t\t<CustomUnit>" + prtgUnit + "</CustomUnit>\n" +
                               "\t\t<float>" + isFloat + "</float>\n" +
                               "\t\t<value>" + data + "</value>\n";
            }
            else
            {
                prtgChannel += "\t\t<channel>" + channel + "</channel>\n" +
                               "\t\t<unit>" + prtgUnit + "</unit>\n" +
                                           prtgVolumeSize +
                               "\t\t<float>" + isFloat + "</float>\n" +
                               "\t\t<value>" + prtgData + "</value>\n";
            }
            prtgChannel += prtgWarning + "\t</result>\n";

            // Throws ArgumentException on a repeated channel name; Main then reports that
            // exception.
            channels.Add(channel, prtgChannel);

            return channels;
        }

        /// <summary>
        /// Reads a host's healthSystemRuntime and sorts every sensor into good, warning or error
        /// buckets (or filtered variants), then hands the totals to postProcessHealthInfo, which
        /// prints and exits. Sensor data comes from two sections, numeric sensor info and hardware
        /// status info.
        /// </summary>
        private void processHealthState(string moid)
        {
            // Each bucket is a dictionary holding a single entry: its key collects sensor names,
            // its value counts them; addItemToCounter keeps that one-entry shape.
            Dictionary<string, Dictionary<string, int>> counters = new Dictionary<string, Dictionary<string, int>>();

            counters.Add("warnCounter", new Dictionary<string, int>());
            counters.Add("errorCounter", new Dictionary<string, int>());
            counters.Add("greenCounter", new Dictionary<string, int>());
            counters.Add("filtered_warnCounter", new Dictionary<string, int>());
            counters.Add("filtered_errorCounter", new Dictionary<string, int>());

            // The empty-key seed entries let addItemToCounter and getKeyFromNestedDictionary find
            // the one entry to update.
            counters["warnCounter"].Add("", 0);
            counters["errorCounter"].Add("", 0);
            counters["greenCounter"].Add("", 0);
            counters["filtered_warnCounter"].Add("", 0);
            counters["filtered_errorCounter"].Add("", 0);

            string name = "";
            string key = "";
            bool hardwareStatusParsed = false;

            Dictionary<string, string> relevantNodes = new Dictionary<string, string>();

            relevantNodes.Add("systemHealthInfo", "//systemHealthInfo/numericSensorInfo[{0}]/{1}");
            relevantNodes.Add("hardwareStatusInfo", "//hardwareStatusInfo/*[{0}]/{1}");

            // One RetrieveProperties call for summary.runtime.healthSystemRuntime of the host
            // MOID.
            XmlDocument data = getHealthSystemRuntime(moid);

            foreach (KeyValuePair<string, string> node in relevantNodes)
            {
                // Counts all child elements of the section; an empty section means no hardware
                // status and triggers the message below.
                int nodeCount = data.SelectNodes(string.Format("//{0}/*", node.Key)).Count;
                if (nodeCount > 0)
                {
                    for (int i = 0; i < nodeCount; i++)
                    {
                        string tagKey = string.Empty;

                        if (node.Key == "systemHealthInfo")
                        {
                            tagKey = "healthState";
                        }
                        else
                        {
                            tagKey = "status";
                        }

                        // i + 1 because XPath positions start at 1; a missing node throws a
                        // NullReferenceException, which Main reports with its generic text.
                        name = data.SelectSingleNode(string.Format(node.Value, i + 1, "name")).InnerXml;
                        // Numeric sensors carry their state under healthState, hardware status
                        // items under status.
                        key = data.SelectSingleNode(string.Format(node.Value, i + 1, string.Format("{0}/key", tagKey))).InnerText;
                        counters = processHealthStateCounters(name, key, counters);
                    }
                }
                else
                {
                    // Adds the no-status message to the warning and error buckets; this runs once
                    // for each empty section.
                    processNoHardwareStatus(counters);
                    hardwareStatusParsed = true;
                }
            }

            // Passes false when any section was empty, which makes an otherwise clean result a
            // warning.
            postProcessHealthInfo(counters, !hardwareStatusParsed);
        }

        /// <summary>
        /// Inserts a second entry into the warning and error buckets whose key is the fixed
        /// message, followed by "; " and the current names when there are any. The original entry
        /// stays, so these buckets then hold two keys and getKeyFromNestedDictionary picks the last
        /// one enumerated.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> processNoHardwareStatus(Dictionary<string, Dictionary<string, int>> counters)
        {
            string noStatusInfo = "No hardware status available, check your server if the query service is running and you have the vendor-specific CIM-extensions installed!";
            string warnKey = "";
            string errorKey = "";
            int warnVal = 0;
            int errorVal = 0;

            // Each bucket holds one entry at this point (after the first empty section), so these
            // loops read that single key and count.
            foreach (string key in counters["warnCounter"].Keys)
            {
                warnKey = key;
                warnVal = counters["warnCounter"][key];
            }

            foreach (string key in counters["errorCounter"].Keys)
            {
                errorKey = key;
                errorVal = counters["errorCounter"][key];
            }

            // Reuses the existing count, so the message itself adds nothing to the totals; e.g.
            // two yellow sensors keep a count of 2.
            counters["warnCounter"].Add(noStatusInfo + (warnKey.Length.Equals(0) ? "" : string.Format("; {0}", warnKey)), warnVal);
            counters["errorCounter"].Add(noStatusInfo + (errorKey.Length.Equals(0) ? "" : string.Format("; {0}", errorKey)), errorVal);

            return counters;
        }
        /// <summary>
        /// Turns the bucket totals into the exit status and text: any error gives RESULT_CODE.ER
        /// with the error names, else any warning gives RESULT_CODE.WA, else missing hardware
        /// status gives RESULT_CODE.WA, else OK. Filtered counts are reported only as text and
        /// never change the status. Appends the three count channels and exits.
        /// </summary>
        private void postProcessHealthInfo(Dictionary<string, Dictionary<string, int>> counters, bool HardwareStatus)
        {
            int errorCounter = 0;
            int warnCounter = 0;
            int greenCounter = 0;
            string errorKey = "";
            string warnKey = "";
            string greenKey = "";
            string filteredWarnKey = "";
            string filteredErrorKey = "";
            int filteredWarnCounter = 0;
            int filteredErrorCounter = 0;
            string filteredWarnInfo = "";
            string filteredErrorInfo = "";
            string filteredInfoText = "";

            // 1. get keys & counters
            warnKey = getKeyFromNestedDictionary(counters, "warnCounter");
            // The key lists names in reverse order of arrival, e.g. "PSU2; PSU1; ", and the value
            // is their count.
            warnCounter = counters["warnCounter"][warnKey];

            errorKey = getKeyFromNestedDictionary(counters, "errorCounter");
            errorCounter = counters["errorCounter"][errorKey];

            greenKey = getKeyFromNestedDictionary(counters, "greenCounter");
            greenCounter = counters["greenCounter"][greenKey];

            filteredWarnKey = getKeyFromNestedDictionary(counters, "filtered_warnCounter");
            filteredWarnCounter = counters["filtered_warnCounter"][filteredWarnKey];
            // E.g. 1 gives "1 warning", 3 gives "3 warnings".
            filteredWarnInfo = Convert.ToString(filteredWarnCounter) + " warning" + (filteredWarnCounter.Equals(1) ? "" : "s");

            filteredErrorKey = getKeyFromNestedDictionary(counters, "filtered_errorCounter");
            filteredErrorCounter = counters["filtered_errorCounter"][filteredErrorKey];
            filteredErrorInfo = filteredErrorInfo + Convert.ToString(filteredErrorCounter) + " error" + (filteredErrorCounter.Equals(1) ? "" : "s");

            // 2. prepare data
            if (filteredWarnCounter > 0 || filteredErrorCounter > 0)
            {
                // Only added when at least one sensor was filtered, e.g. ". Items that are not
                // shown due to filter settings: 2 warnings and 1 error".
                filteredInfoText = ". Items that are not shown due to filter settings:";
            }

            if (filteredWarnCounter > 0)
            {
                filteredInfoText += string.Format(" {0}", filteredWarnInfo);
            }

            if (filteredErrorCounter > 0)
            {
                // "and " joins the error part only when a warning part precedes it.
                filteredInfoText += string.Format(" {0}{1}", (filteredWarnCounter > 0 ? "and " : ""), filteredErrorInfo);
            }

            int status = (int)RESULT_CODE.OK;

            // 4. set summary
            if (errorCounter > 0)
            {
                // Errors win over warnings; the text becomes e.g. "Error. 2 elements return an
                // error state: PSU2; PSU1" plus any filter note.
                status = (int)RESULT_CODE.ER;
                sErrorMessage = string.Format("Error. {0} an error state: {1}{2}", pluralizedCounterStateInfo(errorCounter), errorKey.TrimEnd().TrimEnd(';'), filteredInfoText);
            }
            else if (warnCounter > 0)
            {
                // TrimEnd removes the trailing "; " left by addItemToCounter.
                status = (int)RESULT_CODE.WA;
                sXmlSummary = string.Format("Warning. {0} a warning state: {1}", pluralizedCounterStateInfo(warnCounter), warnKey.TrimEnd().TrimEnd(';'));
            }
            else if (!HardwareStatus)
            {
                // No warnings or errors, but a section was empty: the key here is the no-status
                // message added by processNoHardwareStatus.
                status = (int)RESULT_CODE.WA;
                sXmlSummary = string.Format("Warning. {0}", warnKey.TrimEnd().TrimEnd(';'));
            }
            else
            {
                // With -v the OK text lists the count and names of sensors in a good state.
                sXmlSummary = string.Format("OK{0}", ((bool)setting["_verbose"] ? ". " + pluralizedCounterStateInfo(greenCounter) + " a good state: " + greenKey.TrimEnd().TrimEnd(';') : ""));
            }

            // The filter note is also appended to the summary, which is shown only for non-error
            // results.
            sXmlSummary = string.Format("{0}{1}", sXmlSummary, filteredInfoText);

            // 3. construct Channels
            sXmlInput += ConstructXMLHealthTree(errorCounter, warnCounter, greenCounter, !HardwareStatus);

            // Counts go out as channels even when filtered items exist; filtered sensors appear in
            // no channel.
            PrintOutput(status);
        }

        /// <summary>
        /// E.g. 1 gives "1 element returns", 3 gives "3 elements return".
        /// </summary>
        private static string pluralizedCounterStateInfo(int counter)
        {
            return Convert.ToString(counter) + " element" + (counter.Equals(1) ? "" : "s") + " return" + (counter.Equals(1) ? "s" : "");
        }

        /// <summary>
        /// Sorts one sensor into a bucket key and adds it there. Deasserted-state entries and the
        /// overall rollup sensor are skipped entirely, so they never count.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> processHealthStateCounters(string name, string key, Dictionary<string, Dictionary<string, int>> counters)
        {
            string processKey = "";

            // Names are matched exactly as returned by the server; a name ending in "- State
            // deasserted" is never counted.
            if (!name.EndsWith("- State deasserted") && !name.Equals("VMware Rollup Health State"))
            {
                // 1. fold incoming key (e.g. unknown = no sensors either yellow or red -> eventually unused)
                switch (key.ToLower())
                {
                    // "unknown" follows the alarm setting; with -h, CheckCommandLineArguments sets
                    // _alarm to "warn", so unknown sensors count as warnings.
                    case "unknown":
                        switch ((string)setting["_alarm"])
                        {
                            case "ignore":
                                processKey = "greenCounter";
                                break;
                            case "warn":
                                processKey = "warnCounter";
                                break;
                            case "error":
                                processKey = "errorCounter";
                                break;
                        }

                        break;

                    // yellow → warning, red → error, any other key (e.g. green) → good.
                    case "yellow":
                        processKey = "warnCounter";
                        break;

                    case "red":
                        processKey = "errorCounter";
                        break;

                    default:
                        processKey = "greenCounter";
                        break;
                }

                string prefix = "";
                // Filters are substring tests on the whole filter text: a warnfilter of "Fan 1;Fan
                // 2" filters a yellow sensor named "Fan 1", and also one named just "Fan". Filters
                // apply only to warnings or errors, never to good sensors.
                if ((((string)setting["_warnfilter"]).Contains(name) && processKey.Equals("warnCounter")) ||
                     (((string)setting["_errorfilter"]).Contains(name) && processKey.Equals("errorCounter")))
                {
                    prefix = "filtered_";
                }

                // Filtered items go to filtered_warnCounter or filtered_errorCounter, which only
                // feed the filter note.
                counters = addItemToCounter(counters, prefix + processKey, name);
            }

            return counters;
        }

        /// <summary>
        /// Replaces the single entry of the named bucket with one whose key has the new name
        /// prepended and whose count is one higher, e.g. ("", 0) + "Fan1" gives ("Fan1; ", 1), then
        /// + "Fan2" gives ("Fan2; Fan1; ", 2).
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> addItemToCounter(Dictionary<string, Dictionary<string, int>> counters, string item, string name)
        {
            string key = "";
            int value = 0;

            // Reads the last key enumerated; with more than one entry (after
            // processNoHardwareStatus) only that one is replaced.
            foreach (string aKey in counters[item].Keys)
            {
                key = aKey;
                value = counters[item][aKey];
            }

            counters[item].Remove(key);
            // The post-increment sets value to value + 1 before Add stores it.
            counters[item].Add(name + "; " + key, value = value + 1);

            return counters;
        }

        /// <summary>
        /// Final step of every run path: logs out if this run logged in, assembles the output XML,
        /// writes it to standard output, optionally logs diagnostics, and ends the process with
        /// iExitCode. Code after any PrintOutput call does not run.
        /// </summary>
        private void PrintOutput(int iExitCode)
        {
            //log off
            string sText = string.Empty;
            string sWarning = string.Empty;

            // The flag is cleared before disconnect so that, if the logout request itself fails
            // and ends in a nested PrintOutput, no second logout is attempted.
            if ((bool)setting["_loggedIn"])
            {
                setting["_loggedIn"] = false;
                disconnect();
            }

            // Debug mode without -debugname prefixes the text with a notice naming the log folder,
            // and marks non-error results with a warning.
            if (debug && ((string)setting["_debugname"]).Equals(""))
            {
                sText = string.Format("Warning: DebugMode enabled! Log-files can be found at '{0}'; Original message was: ", setting["_logFolder"]);
            }

            StringBuilder strOutput = new StringBuilder(sXmlResult);

            // Codes numerically below RESULT_CODE.ER print the collected channels and the summary;
            // others print only an error element and the error text.
            if (iExitCode < (int)RESULT_CODE.ER)
            {
                strOutput.Append(sXmlInput);

                if (debug && ((string)setting["_debugname"]).Equals(""))
                {
                    sWarning = "\t<warning>1</warning>\n";
                }
                sText += sXmlSummary;
            }
            else
            {
                // The numeric exit code is written as the error element's content.
                strOutput.Append("\t<error>" + iExitCode + "</error>\n");

                sText += sErrorMessage;
            }

            // Escapes for XML: '&' not already starting an entity such as "&amp;" or "&#38;"
            // becomes "&amp;", then '<' and '>' are escaped, e.g. "a & b <c>" becomes "a &amp; b
            // &lt;c&gt;".
            sText = Regex.Replace(sText, "&(?!(amp|lt|gt|quot|apos|#[0-9]+);)", "&amp;").Replace("<", "&lt;" ).Replace(">", "&gt;" );

            strOutput.Append("\t<text>\n");
            strOutput.Append(string.Format("\t\t{0}\n", sText));
            strOutput.Append("\t</text>\n");
            strOutput.Append(sWarning);
            strOutput.Append("</prtg>\n");

            // Tabs become two spaces and line breaks the platform's newline; LoadXml then fails if
            // any appended fragment is not well-formed XML.
            string s = strOutput.ToString().Replace("\t", "  ").Replace("\n", Environment.NewLine);
            var doc1 = new XmlDocument();
            // Parsing round-trips the text through XmlDocument, so the printed document is
            // re-serialized rather than echoed verbatim.
            doc1.LoadXml(s);

            // Written through UTF8Writer to the raw standard output stream.
            doc1.Save(new UTF8Writer(Console.OpenStandardOutput()));

            // With -duration, seconds elapsed since startTime follow the XML on standard output.
            if ((bool)setting["_duration"])
            {
                Console.Write("Duration: " + (DateTime.Now.TimeOfDay - startTime.TimeOfDay).TotalSeconds);
            }

            // Debug log receives the full output, the duration, non-hidden settings and operating
            // system details.
            if (debug)
            {
                LogMessageToFile(s);
                LogMessageToFile("Duration: " + (DateTime.Now.TimeOfDay - startTime.TimeOfDay).TotalSeconds);
                LogMessageToFile("Parameters:", false, "");

                // Keys in this list are left out of the dump; the password is masked separately
                // below.
                List<string> specificSettings = new List<string>(getNonPrintableSettingsForDebugLog());

                foreach (string item in setting.Keys)
                {
                    if (!specificSettings.Contains(item))
                    {
                        string value = string.Empty;

                        // The password is never written to the log in clear; it is shown as
                        // asterisks.
                        if (item.Equals("_password"))
                        {
                            value = "*****";
                        }
                        else
                        {
                            value = Convert.ToString(setting[item]);
                        }

                        // Empty settings are skipped; keys are shown without underscores, e.g.
                        // "_server" as "server".
                        if (!value.Equals(""))
                        {
                            LogMessageToFile(string.Format("{0}: {1}", item.Replace("_", "").TrimStart(), value), false, "");
                        }
                    }
                }

                LogMessageToFile("Operating System Details", true, "");
                // Get OperationSystem information.
                OperatingSystem os = System.Environment.OSVersion;
                // Get version information about the os.
                Version vs = os.Version;

                LogMessageToFile("OS Version: " + vs.ToString(), false, "");
                LogMessageToFile("OS Platform: " + os.Platform.ToString(), false, "");
                LogMessageToFile("OS SP: " + os.ServicePack.ToString(), false, "");
                LogMessageToFile("OS Version String: " + os.VersionString.ToString(), false, "");
            }

            // With -key the process waits for a key press before exiting.
            if ((bool)setting["_keyPress"])
            {
                Console.ReadKey();
            }

            // With keepOnErrorOnly in the .debug file, the log of a successful run is deleted.
            if ((bool)setting["_cleanUpLog"])
            {
                // A log is kept only when the code is ER or higher and the output contains an
                // error element.
                if (iExitCode < (int)RESULT_CODE.ER || !s.Contains("<error>"))
                {
                    cleanupLogfile();
                }
            }

            // Ends the process with the given code.
            Environment.Exit(iExitCode);
        }

        /// <summary>
        /// Sends a SOAP body and returns the parsed payload. On a fault reporting NotAuthenticated
        /// while a session ID is in use, it purges the session store, reconnects and retries once.
        /// A fault that remains sets sErrorMessage from faultstring or the fault's type attribute
        /// and exits with an error.
        /// </summary>
        private XmlDocument WebServiceCallXml(string soapBody, string responsename = "soapenv:Body", bool setCookie = true)
        {
            // The payload returned is only the content between the response-name tags, e.g. the
            // RetrievePropertiesResponse element inside soapenv:Body.
            string result = WebServiceCall(soapBody, responsename, setCookie);
            // A parse error on an empty or malformed payload propagates to Main's handlers.
            XmlDocument tempResults = LoadXmlResponse(result);
            // Fault detection: the payload's first node is soapenv:Fault, or any element named
            // fault exists.
            if (tempResults.FirstChild.Name.Equals("soapenv:Fault") || tempResults.GetElementsByTagName("fault").Count > 0)
            {
                LogMessageToFile(result);

                // WebServiceCall will print anyway, but we also need it to handle retries with another login, eventually
                getSessionStorePathFor("");

                // assumption: NotAuthenticated only happens when there is an active, cached browser-session. After purging a new session gets created and this error disappears.
                if (tempResults.InnerXml.Contains("NotAuthenticated") && !((string)setting["_sessionID"]).Equals(""))
                {
                    // Purging deletes all cached files for this server and user and clears the
                    // session ID, so connect performs a fresh login.
                    purgeSessionStore();
                    LogMessageToFile("retrying connection with new authentication");
                    connect();

                    // Single retry with the new session; a fault now falls through to the error
                    // handling below.
                    result = WebServiceCall(soapBody, responsename, setCookie);
                    tempResults = LoadXmlResponse(result);
                }
            }

            // Re-checked after the optional retry; any remaining fault ends the run.
            if (tempResults.FirstChild.Name.Equals("soapenv:Fault") || tempResults.GetElementsByTagName("fault").Count > 0)
            {
                // Preferred message source: the SOAP faultstring text.
                if (tempResults.GetElementsByTagName("faultstring").Count > 0)
                {
                    sErrorMessage = tempResults.SelectSingleNode("//faultstring").InnerText;
                }
                else if (tempResults.GetElementsByTagName("fault").Count > 0)
                {
                    // Otherwise the type attribute of fault elements is used; with several faults
                    // the last one with a type wins.
                    foreach (XmlNode node in tempResults.GetElementsByTagName("fault"))
                    {
                        if (node.Attributes != null)
                        {
                            XmlAttribute type = node.Attributes["type"];
                            if (type != null)
                            {
                                sErrorMessage = type.Value;
                            }
                        }
                    }
                }
                else if (tempResults.GetElementsByTagName("returnval").Count == 0)
                {
                    // Only reachable when neither faultstring nor fault elements exist, i.e. the
                    // first child is soapenv:Fault without them.
                    sErrorMessage = "An error occurred during Soap-Call. Obviously some services are not running correctly on the target machine, please check manually!";
                }
                else
                {
                    sErrorMessage = "An error occurred during Soap-Call.";
                }
                // PrintOutput exits, so callers never see a fault document.
                PrintOutput((int)RESULT_CODE.ER);
            }

            return tempResults;
        }

        private string WebServiceCall(string soapBody, string responsename = "soapenv:Body", bool setCookie = true, bool exitOnError = true)
        {
            if (debug)
            {
                // The password element is masked before logging, e.g. "<password>x</password>"
                // becomes "<password>****</password>".
                string moddedSoapBody = Regex.Replace(soapBody, @"<password>.*</password>", "<password>****</password>");

                LogMessageToFile("Starting WebServiceCall with parameters:", false, "");
                LogMessageToFile("soapBody: " + moddedSoapBody, false, "");
                LogMessageToFile("ResponseFilter: " + responsename);
            }

            //SOAP Body Request
            string sessionCookie = string.Empty;
            string result = string.Empty;
            int position = 0;

            // The replay position only exists after -logfile loaded responses; getSessionID also
            // advances it.
            if (setting.ContainsKey("_logfileposition"))
            {
                position = (int)setting["_logfileposition"];
            }

            // Replay mode: while recorded responses remain, no network request is made; once they
            // run out, real requests resume.
            if (setting.ContainsKey("_logfileresponses") && position < ((MatchCollection)setting["_logfileresponses"]).Count)
            {
                LogMessageToFile("Reading response from file, Position: " + position);
                result = ((MatchCollection)setting["_logfileresponses"])[position].Value;
                setting["_logfileposition"] = position + 1;
            }
            else
            {
                LogMessageToFile("Initializing WebRequest");

                // Requests always use HTTPS; certificates are judged by the validate callback set
                // in connect.
                string webServiceURL = string.Format("https://{0}/sdk", setting["_server"]);  //Can be ESX or ESXi
                // build api-fedelity namespace instead of fixed path
                string webServiceNameSpace = string.Format("{0}/{1}", setting["_xmlns"], setting["_apiVersion"]);

                HttpWebRequest httpWReq = WebRequest.Create(webServiceURL) as HttpWebRequest;
                // No persistent connection; each call opens its own.
                httpWReq.KeepAlive = false;
                httpWReq.ServicePoint.ConnectionLeaseTimeout = 500;
                httpWReq.ProtocolVersion = HttpVersion.Version11;
                httpWReq.Method = "POST";
                httpWReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; MS Web Services Client Protocol; PRTG)";
                httpWReq.ContentType = "text/xml; charset=utf-8";
                // SOAPAction is "namespace/version" as read by connect; when both are empty the
                // combined "/" is replaced by an empty value.
                httpWReq.Headers.Add(string.Format("SOAPAction: {0}", (webServiceNameSpace.Equals("/") ? ("") : (webServiceNameSpace))));

                // A cached or returned session ID is sent as the session cookie; an empty ID means
                // the request runs unauthenticated, as for version and service-content lookups and
                // Login.
                if (!((string)setting["_sessionID"]).Equals(""))
                {
                    httpWReq.Headers.Add(string.Format("Cookie: vmware_soap_session=\"{0}\"", setting["_sessionID"]));
                }

                //Add Request Body to Soap Body
                StringBuilder requestBody = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                // The caller's body is wrapped unchanged in a SOAP 1.1 envelope; callers must
                // escape values themselves, as connect does for user and password.
                requestBody.Append("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"");
                requestBody.Append(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                requestBody.Append("<soap:Body>");
                requestBody.Append(soapBody);
                requestBody.Append("</soap:Body>");
                requestBody.Append("</soap:Envelope>");

                //Write request
                System.IO.Stream stream_request = httpWReq.GetRequestStream();
                // The request text is written with ASCII encoding.
                System.IO.StreamWriter streamWriter_request = new System.IO.StreamWriter(stream_request, Encoding.ASCII);
                streamWriter_request.Write(requestBody.ToString());
                streamWriter_request.Close();
                streamWriter_request.Dispose();
                stream_request.Close();
                stream_request.Dispose();

                try
                {
                    LogMessageToFile("Initializing WebResponse");

                    using (HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse())
                    {
                        LogMessageToFile("Reading Cookie");

                        // Only the Set-Cookie header is read; other headers are ignored.
                        var cookie = httpWResp.Headers["Set-Cookie"];

                        // Every semicolon-separated cookie part containing "session" is stored,
                        // e.g. 'vmware_soap_session="abc123"; Path=/' stores abc123 with its
                        // quotes removed.
                        if (cookie != null & setCookie)
                        {
                            foreach (string substring in cookie.Split(';'))
                            {
                                if (substring.Contains("session"))
                                {
                                    // setSessionID also persists the ID with the password hash to
                                    // the session store.
                                    setSessionID(substring.Split('=')[1].Replace("\"", ""));
                                }
                            }
                        }

                        LogMessageToFile("Reading Response into Stream-reader");

                        // The whole response body is read as text.
                        using (StreamReader sr = new StreamReader(httpWResp.GetResponseStream()))
                        {
                            LogMessageToFile("read to end");
                            result = sr.ReadToEnd();
                        }
                    }
                }
                catch (System.Net.WebException e)
                {
                    // TLS trust failures, secure-channel failures and errors without any response
                    // end the run with the exception text.
                    if (e.Status == System.Net.WebExceptionStatus.TrustFailure || e.Status == System.Net.WebExceptionStatus.SecureChannelFailure || e.Response == null)
                    {
                        LogMessageToFile(string.Format("{0} {1}", e.Status.ToString(), e.Message));
                        sErrorMessage = e.Message;
                        PrintOutput((int)RESULT_CODE.ER);
                    }
                    // HTTP error responses with a body (such as SOAP faults with status 500) are
                    // read like normal responses so WebServiceCallXml can parse the fault.
                    using (Stream stream = e.Response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessageToFile(e.Message);
                    // The logout in disconnect passes false here, so a failing logout leaves
                    // result empty instead of exiting.
                    if (exitOnError)
                    {
                        sErrorMessage = e.Message;
                        PrintOutput((int)RESULT_CODE.ER);
                    }
                }
                finally
                {
                    httpWReq = null;
                }
            }

            // Responses from replay pass through the same filtering as live ones.
            LogMessageToFile("Filter Payload");

            //Remove Envelop and Body Tag.
            return filterSoapPayload(result, responsename, exitOnError);
        }

        /// <summary>
        /// Normalizes a raw SOAP response for namespace-free XPath and cuts out the payload. It
        /// switches setting["_xmlns"] to urn:vim25 if "vim25" appears anywhere in the text,
        /// otherwise to urn:vim2, and removes that default namespace declaration and "xsi:"
        /// prefixes. It returns the first text between &lt;responsename&gt; and its closing tag.
        /// </summary>
        private string filterSoapPayload(string resultXml, string responsename, bool exitOnError)
        {
            //find the given xmlns in given result message and use this for response parsing
            if (resultXml.Contains("vim25"))
            {
                // This overrides the namespace connect read, so later request bodies use the
                // namespace of the last response.
                setting["_xmlns"] = "urn:vim25";
            }
            else
            {
                setting["_xmlns"] = "urn:vim2";
            }
            // Removing the default namespace lets plain XPath paths like "//returnval" match
            // without a namespace manager.
            resultXml = resultXml.Replace(" xmlns=\"" + setting["_xmlns"] + "\"", "");

            // "xsi:type" attributes become plain "type", so code can read the type attribute
            // directly.
            resultXml = resultXml.Replace(" xsi:", " ");

            if (debug)
            {
                LogMessageToFile("WebServiceResponse: " + resultXml);
            }

            // Lookbehind and lookahead keep the tags themselves out of the match; (?ms) lets it
            // span lines. E.g. "soapenv:Body" yields everything between <soapenv:Body> and
            // </soapenv:Body>.
            Regex re = new Regex(string.Format(@"(?ms)(?<={0}>)(.*?)(?=</{0}>)", responsename));

            string content = string.Empty;

            if (re.IsMatch(resultXml))
            {
                // Only the first match is used.
                content = re.Matches(resultXml)[0].ToString();
            }
            else
            {
                // A Logout call passes an empty name and exitOnError false, so a non-matching
                // response yields an empty string rather than ending the process.
                if (exitOnError)
                {
                    sErrorMessage = "Problems during SOAP-Call";
                    PrintOutput((int)RESULT_CODE.ER);
                }
            }
            return content;
        }

        /// <summary>
        /// Prepares the connection: installs certificate validation, reads the API namespace and
        /// version (cached or from the server's vimServiceVersions.xml), loads service content once
        /// per process, restores a cached session, and logs in only if none is available. Called
        /// from Main and again after session purges.
        /// </summary>
        private void connect()
        {
            //accept only a server certificate that the system trusts
            ServicePointManager.ServerCertificateValidationCallback = validate;
            //fix issue when using 8.x API
            ServicePointManager.DefaultConnectionLimit = 100;
            // The idle time is in milliseconds, i.e. 10 seconds.
            ServicePointManager.MaxServicePointIdleTime = 10000;

            LogMessageToFile("starting");

            // The resolver is cleared so loading the versions file fetches no external resources.
            XmlDocument API_Versions = new XmlDocument();
            API_Versions.XmlResolver = null;

            // Returns an empty path when no session store is configured, and checkSessionAge then
            // reports no cache.
            string apiVersionStorePath = getSessionStorePathFor("apiVersion");

            // A cached versions file younger than 20 minutes is reused instead of fetched.
            if (checkSessionAge(apiVersionStorePath))
            {
                API_Versions.Load(apiVersionStorePath);
            }
            else
            {
                // This download uses XmlDocument.Load on the URL directly rather than
                // WebServiceCall, so no SOAP headers or session cookie are involved.
                string getXMLURL = string.Format("https://{0}/sdk/vimServiceVersions.xml", setting["_server"]);
                API_Versions.Load(getXMLURL);
                writeResultToDisk(API_Versions.OuterXml, apiVersionStorePath);
            }

            //Current API Version
            setting["_xmlns"] = API_Versions.SelectSingleNode("/namespaces/namespace/name").InnerText;
            // Only the first namespace entry in the file is used for namespace and version.
            setting["_apiVersion"] = API_Versions.SelectSingleNode("/namespaces/namespace/version").InnerText;

            //Create the Soap Service Content XML request.
            if (((XmlDocument)setting["_serviceContent"]).OuterXml.Equals(""))
            {
                // Service content is fetched only while the stored document is empty;
                // purgeSessionStore resets it to force a reload.
                StringBuilder requestServiceContentRequestBody = new StringBuilder("<RetrieveServiceContent xmlns=\"" + setting["_xmlns"] + "\">");
                requestServiceContentRequestBody.Append("<_this type=\"ServiceInstance\">ServiceInstance</_this>");
                requestServiceContentRequestBody.Append("</RetrieveServiceContent>");


                // setCookie false keeps any cookie from this unauthenticated call from being
                // stored as the session.
                setting["_serviceContent"] = getXml(requestServiceContentRequestBody.ToString(), "serviceContent", false);
            }

            // Get the Session Manager
            string SessionManager = getServiceReference("sessionManager").Value;

            // reread sessionID into setting["_sessionID"], which is set before in setSessionID()
            getSessionID();

            //Login if no session ID was cached previously
            if (((string)setting["_sessionID"]).Equals(""))
            {
                // Login is sent only when getSessionID found no usable cached ID.
                StringBuilder requestLoginSoapBody;

                requestLoginSoapBody = new StringBuilder("<Login xmlns=\"" + setting["_xmlns"] + "\">");
                requestLoginSoapBody.Append(string.Format("<_this type=\"SessionManager\">{0}</_this>", SessionManager));
                // User name and password are HTML-encoded so characters like '<' or '&' do not
                // break the XML body.
                requestLoginSoapBody.Append(string.Format("<userName>{0}</userName>", WebUtility.HtmlEncode((string)setting["_user"])));
                requestLoginSoapBody.Append(string.Format("<password>{0}</password>", WebUtility.HtmlEncode((string)setting["_password"])));
                requestLoginSoapBody.Append("</Login>");

                // do the login
                WebServiceCallXml(requestLoginSoapBody.ToString(), "soapenv:Body", true);
                // Marks that this run logged in, so PrintOutput calls disconnect.
                setting["_loggedIn"] = true;
            }
        }

        /// <summary>
        /// Logs out with the current session only when no session file exists, i.e. when the
        /// session is not meant to be reused by later runs.
        /// </summary>
        private void disconnect()
        {
            // if sessionStore is empty then you don't want caching and the session gets logged off. Otherwiese the session-file indicates, that the original session was in use. 
            if (!File.Exists(getSessionStorePathFor("sessionID")))
            {
                ManagedObjectReference sessionManager = getServiceReference("sessionManager");

                // Logout targets the session manager from the cached service content.
                soapBody = new StringBuilder("<Logout xmlns=\"" + setting["_xmlns"] + "\">");
                soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", sessionManager.type, sessionManager.Value));
                soapBody.Append("</Logout>");

                // Empty response name and exitOnError false: the logout result is not needed and
                // its failure does not end the run on its own.
                WebServiceCall(soapBody.ToString(), "", false, false);
            }
        }

        /// <summary>
        /// Seeds every setting key with a typed default so later casts like (bool)setting["_check"]
        /// succeed; must run before CheckCommandLineArguments and before anything reads setting.
        /// The replay keys _logfileresponses and _logfileposition are not seeded, which is why
        /// readers use ContainsKey for them.
        /// </summary>
        private void setDefaultSettings()
        {
            setting["_sessionStore"] = string.Empty;
            setting["_user"] = string.Empty;
            setting["_password"] = string.Empty;

            setting["_server"] = string.Empty;
            setting["_option"] = string.Empty;
            setting["_moid"] = string.Empty;
            setting["_alarm"] = string.Empty;

            setting["_verbose"] = false;
            setting["_keyPress"] = false;
            setting["_duration"] = false;
            setting["_check"] = false;

            setting["_health"] = false;
            setting["_list"] = false;
            setting["_logFolder"] = string.Empty;
            setting["_logFile"] = string.Empty;

            setting["_debugname"] = string.Empty;
            setting["_cleanUpLog"] = false;
            setting["_exePath"] = string.Empty;

            // An empty session ID means "not logged in"; several methods compare against "".
            setting["_sessionID"] = string.Empty;
            setting["_loggedIn"] = false;

            // An empty XmlDocument marks the service content as not yet loaded.
            setting["_serviceContent"] = new XmlDocument();
            setting["_entityType"] = string.Empty;
            setting["_warnfilter"] = string.Empty;
            setting["_errorfilter"] = string.Empty;

            // Default namespace until connect reads the real one from the versions file.
            setting["_xmlns"] = "urn:vim2";
            setting["_apiVersion"] = string.Empty;
            // Default sampling interval in seconds; overridden by -i.
            setting["_interval"] = 20;
        }

        /// <summary>
        /// Parses "-key=value" arguments into setting, reads optional companion files next to the
        /// executable (.debug, .sessionstore, .warnfilter, .errorfilter), and validates required
        /// parameters. Help, test output and validation failures end the process here.
        /// </summary>
        private void CheckCommandLineArguments(string[] str)
        {
            // With one to three arguments only a first argument of -h lets parsing continue; -t
            // prints the test output, and anything else shows help.
            if (str.Length > 0 && str.Length < 4)
            {
                if (str[0] == "-t")
                {
                    PrintTest();
                    Environment.Exit((int)RESULT_CODE.OK);
                }
                else if (str[0] != "-h")
                {
                    ShowHelp();
                    Environment.Exit((int)RESULT_CODE.WA);
                }
            }

            // -h runs use "warn" as alarm mode; all other runs use the -a value, "ignore" when -a
            // is absent.
            string healthyAlarm = "warn";
            string otherAlarm = "ignore";

            foreach (string s in str)
            {
                // Splits at the first '=' only, so values may contain '=', e.g. "-p=a=b" gives
                // password "a=b".
                string[] arr = s.Split(new char[] { '=' }, 2);
                try
                {
                    // A value option given without '=' makes arr[1] throw
                    // IndexOutOfRangeException, caught below, which shows help.
                    switch (arr[0])
                    {
                        case "-u":
                            setting["_user"] = arr[1];
                            break;

                        case "-p":
                            setting["_password"] = arr[1];
                            break;

                        case "-session":
                            setting["_sessionID"] = arr[1];
                            break;

                        case "-sessionstore":
                            // Uses the directory as session store, creating it if needed; a
                            // failure ends the run.
                            checkSessionPathExists(arr[1]);
                            break;

                        case "-s":
                            setting["_server"] = arr[1];
                            break;

                        case "-i":
                            // A non-numeric value throws FormatException, which is not caught here
                            // and ends the process before the try in Main.
                            setting["_interval"] = Convert.ToInt32(arr[1]);
                            break;

                        // List mode: the value (vm, host, datastore) selects the entity type for
                        // Main.
                        case "-l":
                            setting["_entityType"] = arr[1];
                            setting["_option"] = arr[0];
                            setting["_list"] = true;
                            break;

                        case "-h":
                            setting["_option"] = arr[0];
                            setting["_health"] = true;
                            break;

                        case "-logfile":
                            // Loads recorded responses for replay; no network calls are made while
                            // they last.
                            loadLogFile(arr[1]);
                            break;

                        // -m and -o are handled identically: both set the MOID used by Main.
                        case "-m": // mode mid/uuid
                            setting["_option"] = arr[0];
                            setting["_moid"] = arr[1];
                            break;

                        case "-o": // mode mid/uuid
                            setting["_option"] = arr[0];
                            setting["_moid"] = arr[1];
                            break;

                        case "-v":
                            setting["_verbose"] = true;
                            break;

                        case "-debug":
                            // The optional value names a log folder, used only if that directory
                            // exists.
                            debug = true;
                            if (arr.Length.Equals(2))
                            {
                                checkLogPathExists(arr[1]);
                            }
                            break;

                        case "-debugname":
                            setting["_debugname"] = arr[1];
                            break;

                        case "-warnfilter":
                            setting["_warnfilter"] = arr[1];
                            break;

                        case "-errorfilter":
                            setting["_errorfilter"] = arr[1];
                            break;

                        case "-key":
                            setting["_keyPress"] = true;
                            break;

                        case "-duration":
                            setting["_duration"] = true;
                            break;

                        // Only stored in the local variable; it becomes _alarm below unless -h is
                        // among the arguments.
                        case "-a":
                            otherAlarm = arr[1];
                            break;

                        case "-c":
                            setting["_check"] = true;
                            break;

                        case "-secpw":
                            // Accepts a Base64-encoded password; input that is not valid Base64 is
                            // used as given.
                            setting["_password"] = DecodeBase64(arr[1]);
                            break;

                        default:
                            ShowHelp();
                            Environment.Exit((int)RESULT_CODE.ER);
                            break;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    ShowHelp();
                    Environment.Exit((int)RESULT_CODE.WA);
                }

                // Evaluated after every argument, so the value after the last one decides; with -h
                // anywhere, _alarm is "warn".
                if ((bool)setting["_health"])
                {
                    setting["_alarm"] = healthyAlarm;
                }
                else
                {
                    setting["_alarm"] = otherAlarm;
                }
            }

            // The executable's directory and name without extension are the base for the companion
            // files, e.g. "sensor.exe" in C:\x gives C:\x\sensor plus ".debug".
            Assembly assembly = Assembly.GetExecutingAssembly();
            setting["_exePath"] = Path.GetDirectoryName(assembly.Location);

            setting["exeName"] = Path.Combine((string)setting["_exePath"], Path.GetFileNameWithoutExtension(assembly.ManifestModule.Name));
            setting["NetVersion"] = assembly.ImageRuntimeVersion;

            // The .debug file only switches debug on when -debug was not given.
            if (!debug)
            {
                string debugfile = setting["exeName"] + ".debug";
                if (File.Exists(debugfile))
                {
                    debug = true;
                    string _logPath = GetLine(debugfile, 1);
                    checkLogPathExists(_logPath);

                    string _removeOnSuccess = GetLine(debugfile, 2);
                    if (_removeOnSuccess != null && _removeOnSuccess.Equals("keepOnErrorOnly"))
                    {
                        setting["_cleanUpLog"] = true;
                    }
                }
                else
                {
                    debug = false;
                }
            }

            // A .sessionstore file supplies the store directory from its first line when
            // -sessionstore was not given.
            if (((string)setting["_sessionStore"]).Equals(""))
            {
                string sessionStorePath = setting["exeName"] + ".sessionstore";
                if (File.Exists(sessionStorePath))
                {
                    checkSessionPathExists(GetLine(sessionStorePath, 1));
                }
            }

            //read both Filters from file
            string[] possibleFilters = { "warnfilter", "errorfilter" };

            // Filter files extend, not replace, the command-line filters, since both keys always
            // exist after setDefaultSettings; the text is appended directly, e.g. "Fan 1" + "Fan
            // 2" becomes "Fan 1Fan 2", and the substring test in processHealthStateCounters still
            // finds both names.
            foreach (string filter in possibleFilters)
            {
                string filterFile = setting["exeName"] + "." + filter;
                object filterContent = "";
                if (File.Exists(filterFile))
                {
                    // params overwrite filter file settings
                    if (setting.TryGetValue("_" + filter, out filterContent))
                    {
                        setting["_" + filter] = (string)filterContent + File.ReadAllText(filterFile);
                    }
                    else
                    {
                        setting["_" + filter] = File.ReadAllText(filterFile);
                    }
                }
            }

            //error handling
            if (string.IsNullOrEmpty((string)setting["_user"]) || string.IsNullOrEmpty((string)setting["_password"]))
            {
                // Validation happens before connect; PrintOutput exits, so the returns are only
                // reached if it does not.
                sErrorMessage = "Please enter the VMware user and password in the device";
                PrintOutput((int)RESULT_CODE.ER);
                return;
            }
            if (string.IsNullOrEmpty((string)setting["_server"]))
            {
                sErrorMessage = "missing necessary parameter URL";
                PrintOutput((int)RESULT_CODE.ER);
                return;
            }
            // Some mode (-l, -h, -m or -o) is required unless -c asks only for a session check.
            if (string.IsNullOrEmpty((string)setting["_option"]) && !(bool)setting["_check"])
            {
                sErrorMessage = "missing necessary parameter";
                PrintOutput((int)RESULT_CODE.ER);
            }
        }

        /// <summary>
        /// Maps counter IDs to display channel names. "CPU usage" must stay as is, because
        /// ConstructXMLTree looks for exactly that key; returning null keeps the raw ID as the
        /// channel name.
        /// </summary>
        public string getPerformanceCounter(string counterId)
        {
            switch (counterId)
            {
                case "net.transmitted":
                    return "Network transmitted";

                case "datastore.totalWriteLatency":
                    return "Datastore total WriteLatency";

                case "datastore.totalReadLatency":
                    return "Datastore total ReadLatency";

                case "net.received":
                    return "Network received";

                case "mem.consumed":
                    return "Memory consumed";

                case "mem.swapused":
                    return "Memory swap used";

                case "mem.vmmemctl":
                    return "Memory Balloon";

                case "power.power":
                    return "Power";

                case "mem.active":
                    return "Memory active";

                case "disk.write":
                    return "Disk write";

                case "disk.read":
                    return "Disk read";

                case "net.usage":
                    return "Network usage";

                case "disk.usage":
                    return "Disk usage";

                case "cpu.usage":
                    return "CPU usage";

                case "cpu.ready":
                    return "CPU ready";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Prints one result per object of the given type with its HTML-encoded name and ID,
        /// sorted, then exits with OK.
        /// </summary>
        private void printListofVMOrHostNames(string entityType)
        {
            List<string> list = new List<String>();
            ManagedObjectReference mor = null;
            // Returns [reference, name] pairs for every object found by the traversal from the
            // root folder.
            ArrayList props = GetDecendentMoRefs(null, entityType);
            if (props != null && props.Count > 0)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    mor = (ManagedObjectReference)((object[])props[i])[0];
                    string name = (string)((object[])props[i])[1];
                    if (mor != null)
                    {
                        // Names are HTML-encoded for the XML; IDs are written as returned.
                        list.Add("\t<result>\n\t\t<name>" + (WebUtility.HtmlEncode(name)) + "</name>\n\t\t<id>" + mor.Value + "</id>\n\t</result>\n");
                    }
                }
            }

            // All entries share the same prefix up to the name, so sorting the strings orders them
            // by encoded name.
            list.Sort();
            foreach (String item in list)
            {
                sXmlInput += item;
            }
            PrintOutput((int)RESULT_CODE.OK);
        }

        /// <summary>
        /// Looks up a service object (e.g. "propertyCollector", "sessionManager") in the cached
        /// service content by element name; connect must have loaded it. A missing element makes
        /// the first indexing return null and the next line throw NullReferenceException.
        /// </summary>
        private ManagedObjectReference getServiceReference(string objectName)
        {
            ManagedObjectReference mor = new ManagedObjectReference();
            XmlNode serviceRef = ((XmlDocument)setting["_serviceContent"]).GetElementsByTagName(objectName)[0];

            mor.Value = serviceRef.InnerText;
            mor.type = serviceRef.Attributes["type"].Value;

            return mor;
        }

        /// <summary>
        /// Builds QueryAvailablePerfMetric for the entity and interval; the result lists
        /// counterId/instance pairs and is cached under a name combining MOID and interval, e.g.
        /// "availablePerfMetrics_vm-42_20".
        /// </summary>
        private XmlDocument getAvailablePerformanceMetrics(ManagedObjectReference mor, ManagedObjectReference perfManagerRef, int intervalID)
        {
            soapBody = new StringBuilder("<QueryAvailablePerfMetric xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", perfManagerRef.type, perfManagerRef.Value));
            soapBody.Append(string.Format("<entity type=\"{0}\">{1}</entity>", mor.type, mor.Value));
            soapBody.Append(string.Format("<intervalId>{0}</intervalId>", intervalID));
            soapBody.Append("</QueryAvailablePerfMetric>");

            return getXml(soapBody.ToString(), string.Format("availablePerfMetrics_{0}_{1}", mor.Value, intervalID));
        }

        /// <summary>
        /// Fetches summary.runtime.healthSystemRuntime for one host; not cached, so health state is
        /// always current.
        /// </summary>
        private XmlDocument getHealthSystemRuntime(string moid)
        {
            ManagedObjectReference propCollectorRef = getServiceReference("propertyCollector");

            StringBuilder soapBody = new StringBuilder("<RetrieveProperties xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", propCollectorRef.type, propCollectorRef.Value));
            soapBody.Append("<specSet>");
            soapBody.Append("<propSet>");
            soapBody.Append("<type>HostSystem</type>");
            soapBody.Append("<pathSet>summary.runtime.healthSystemRuntime</pathSet>");
            soapBody.Append("</propSet>");
            soapBody.Append("<objectSet>");
            soapBody.Append(string.Format("<obj type=\"HostSystem\">{0}</obj>", moid));
            soapBody.Append("</objectSet>");
            soapBody.Append("</specSet>");
            soapBody.Append("</RetrieveProperties>");

            return WebServiceCallXml(soapBody.ToString(), "soapenv:Body");
        }

        /// <summary>
        /// Requests the full summary property of any entity type. The version parameter does not
        /// change the request. Not cached, since power states and quick stats change between runs.
        /// </summary>
        private XmlDocument getEntitySummary(ManagedObjectReference mor, ManagedObjectReference propCollectorRef, string version = "vim2")
        {
            soapBody = new StringBuilder("<RetrieveProperties xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", propCollectorRef.type, propCollectorRef.Value));
            soapBody.Append("<specSet>");
            soapBody.Append("<propSet>");
            soapBody.Append(string.Format("<type>{0}</type>", mor.type));
            soapBody.Append("<pathSet>summary</pathSet>");
            soapBody.Append("</propSet>");
            soapBody.Append("<objectSet>");
            soapBody.Append(string.Format("<obj type=\"{0}\">{1}</obj>", mor.type, mor.Value));
            soapBody.Append("</objectSet>");
            soapBody.Append("</specSet>");
            soapBody.Append("</RetrieveProperties>");

            return WebServiceCallXml(soapBody.ToString(), "soapenv:Body");
        }

        /// <summary>
        /// Fetches the server's full counter catalogue (perfCounter of the performance manager),
        /// cached as "availablePerformanceCounter", and returns only counters whose rollup type is
        /// in filters.
        /// </summary>
        private XmlNodeList getAvailablePerformanceCounter(List<string> filters)
        {
            //sample request soap call to get available performance counters
            StringBuilder soapBody = new StringBuilder("<RetrieveProperties xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", "PropertyCollector", getServiceReference("propertyCollector").Value));
            soapBody.Append("<specSet>");
            soapBody.Append("<propSet>");
            soapBody.Append("<type>PerformanceManager</type>");
            soapBody.Append("<pathSet>perfCounter</pathSet>");
            soapBody.Append("</propSet>");
            soapBody.Append("<objectSet>");
            soapBody.Append(string.Format("<obj type=\"{0}\">{1}</obj>", "PerformanceManager", getServiceReference("perfManager").Value));
            soapBody.Append("</objectSet>");
            soapBody.Append("</specSet>");
            soapBody.Append("</RetrieveProperties>");

            XmlDocument perfCounters = getXml(soapBody.ToString(), "availablePerformanceCounter");

            // Builds a union XPath, e.g. for average and summation:
            // "//PerfCounterInfo[rollupType='average'] |
            // //PerfCounterInfo[rollupType='summation']". An empty list would give an empty
            // expression, which SelectNodes rejects.
            string filter = "";
            foreach (string rollup in filters)
            {
                if (!filter.Equals(""))
                {
                    filter += " | ";
                }
                filter += string.Format("//PerfCounterInfo[rollupType='{0}']", rollup);
            }

            return perfCounters.SelectNodes(filter);
        }

        /// <summary>
        /// Reads one host's per-core clock speed, cached per host MOID, for the VM CPU capacity
        /// fallback.
        /// </summary>
        private XmlDocument getHostSummaryHardwareCpuMhz(string hostMoid, ManagedObjectReference propCollectorRef)
        {
            StringBuilder soapBody = new StringBuilder("<RetrieveProperties xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", propCollectorRef.type, propCollectorRef.Value));
            soapBody.Append("<specSet>");
            soapBody.Append("<propSet>");
            soapBody.Append("<type>HostSystem</type>");
            soapBody.Append("<pathSet>summary.hardware.cpuMhz</pathSet>");
            soapBody.Append("</propSet>");
            soapBody.Append("<objectSet>");
            soapBody.Append(string.Format("<obj type=\"HostSystem\">{0}</obj>", hostMoid));
            soapBody.Append("</objectSet>");
            soapBody.Append("</specSet>");
            soapBody.Append("</RetrieveProperties>");

            return getXml(soapBody.ToString(), "HostSummaryHardwreCpuMhz_" + hostMoid);
        }

        /// <summary>
        /// Builds QueryPerf with one metricId per available counter/instance pair whose counter is
        /// in PerfByID. One sample in CSV form is requested, so each value is a comma-separated
        /// text. returnValCount is not used in the request.
        /// </summary>
        private XmlDocument getQueryPerf(ManagedObjectReference mor, ManagedObjectReference perfManagerRef, Hashtable PerfByID, XmlDocument Ids, int returnValCount, int intervalID)
        {
            soapBody = new StringBuilder("<QueryPerf xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"{0}\">{1}</_this>", perfManagerRef.type, perfManagerRef.Value));
            soapBody.Append("<querySpec>");
            soapBody.Append(string.Format("<entity type=\"{0}\">{1}</entity>", mor.type, mor.Value));
            // number of refreshes over the periode of time. should be always 1.
            soapBody.Append("<maxSample>1</maxSample>");

            // Iterates wanted counters and emits all their available instances, including the
            // empty roll-up instance.
            foreach (DictionaryEntry counter in PerfByID)
            {
                XmlNodeList perfEntityFiltered = Ids.SelectNodes(string.Format("//returnval[counterId={0}]", counter.Key));
                if (perfEntityFiltered != null)
                {
                    foreach (XmlNode node in perfEntityFiltered)
                    {
                        string perfCounterId = node.SelectSingleNode("counterId").InnerText;

                        // Always true for nodes found by this counter's own key; it keeps the
                        // request limited to wanted counters.
                        if (PerfByID.ContainsKey(perfCounterId))
                        {
                            soapBody.Append("<metricId>");
                            soapBody.Append(string.Format("<counterId>{0}</counterId>", perfCounterId));
                            soapBody.Append(string.Format("<instance>{0}</instance>", node.SelectSingleNode("instance").InnerText));
                            soapBody.Append("</metricId>");
                        }
                    }
                }
            }
            // Interval must match the one used for getAvailablePerformanceMetrics, or the
            // instances may not exist for it.
            soapBody.Append(string.Format("<intervalId>{0}</intervalId>", intervalID));
            // queryResultFormat for whole document. if you remove this line, then the document is formatted default format for all enries aswell. like with csv you've got all items listed in 1 entry per counter, with default you've got separate list entries per item.
            soapBody.Append("<format>csv</format>");
            soapBody.Append("</querySpec>");
            soapBody.Append("</QueryPerf>");

            // Sent without caching, since samples change between runs.
            return WebServiceCallXml(soapBody.ToString(), "soapenv:Body");
        }

        /// <summary>
        /// Returns the Xml Data from a Webservice.
        /// In case the SessionStore is enabled, it can also be loaded from the last cached result.
        /// 
        /// The result of the query is also written to session-cache, if it contains a result set
        /// </summary>
        private XmlDocument getXml(string soapBody, string sessionStore, bool setCookie = true)
        {
            // Replaced by the web-service result when no fresh cache exists.
            XmlDocument response = new XmlDocument();

            // Empty when no session store is configured, which disables both reading and writing
            // the cache.
            string sessionStorePathForData = getSessionStorePathFor(sessionStore);

            // retrieve from sessionPool
            if (checkSessionAge(sessionStorePathForData))
            {
                LogMessageToFile(string.Format("loading {0} from session-pool", sessionStore));

                // A cached file is loaded as is, without checking for a result.
                response.Load(sessionStorePathForData);
                LogMessageToFile(response.OuterXml);
            }
            else
            {
                LogMessageToFile(string.Format("loading {0} from webservice", sessionStore));

                // retrieve response from webservice
                response = WebServiceCallXml(soapBody, "soapenv:Body", setCookie);

                // only store response if somewhat usable
                if (response.GetElementsByTagName("returnval").Count == 0)
                {
                    // Responses without any returnval element are not cached, so a later run asks
                    // the server again.
                    LogMessageToFile(string.Format("NOT writing {0} to session-pool as it does not contain a result", sessionStore));
                }
                else
                {
                    LogMessageToFile(string.Format("writing {0} to session-pool", sessionStore));

                    // Cached files expire after 20 minutes through checkSessionAge.
                    writeResultToDisk(response.OuterXml, sessionStorePathForData);
                }
            }

            return response;
        }

        /// <summary>
        /// Walks the inventory from the root folder through folders, datacenters, compute
        /// resources, resource pools and hosts, and returns [reference, name] pairs for objects of
        /// entityType. The root parameter is not used; the traversal always starts at the root
        /// folder.
        /// </summary>
        private ArrayList GetDecendentMoRefs(ManagedObjectReference root, string entityType)
        {
            //if session runs into timeout, the query would fail, so check before doing so
            checkSession();

            // Property collector and root folder come from the cached service content.
            string propCollectorRef = getServiceReference("propertyCollector").Value;
            string rfRef = getServiceReference("rootFolder").Value;

            //get list of managers in VMWare infrastructure
            StringBuilder soapBody = new StringBuilder("<RetrieveProperties xmlns=\"" + setting["_xmlns"] + "\">");
            // Each selectSet references a named TraversalSpec defined later in the same objectSet;
            // the names must match exactly, e.g. "visitFolders" or "rpToVm".
            soapBody.Append(string.Format("<_this type=\"PropertyCollector\">{0}</_this>", propCollectorRef));
            soapBody.Append("<specSet>");
            soapBody.Append("<propSet>");
            soapBody.Append(string.Format("<type>{0}</type>", entityType));
            soapBody.Append("<pathSet>name</pathSet>");
            soapBody.Append("</propSet>");
            soapBody.Append("<objectSet>");
            soapBody.Append(string.Format("<obj type=\"Folder\">{0}</obj>", rfRef));
            // visitFolders recurses into each folder's childEntity and branches into the other
            // named specs, so nested folders at any depth are visited.
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>visitFolders</name>");
            soapBody.Append("<type>Folder</type>");
            soapBody.Append("<path>childEntity</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>visitFolders</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>dcToHf</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>dcToVmf</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>crToH</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>crToRp</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>HToVm</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>rpToVm</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>dcToDsf</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>dcToVmf</name>");
            soapBody.Append("<type>Datacenter</type>");
            soapBody.Append("<path>vmFolder</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>visitFolders</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>dcToHf</name>");
            soapBody.Append("<type>Datacenter</type>");
            soapBody.Append("<path>hostFolder</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>visitFolders</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>crToH</name>");
            soapBody.Append("<type>ComputeResource</type>");
            soapBody.Append("<path>host</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>crToRp</name>");
            soapBody.Append("<type>ComputeResource</type>");
            soapBody.Append("<path>resourcePool</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>rpToRp</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>rpToVm</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>rpToRp</name>");
            soapBody.Append("<type>ResourcePool</type>");
            soapBody.Append("<path>resourcePool</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>rpToRp</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>rpToVm</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>HToVm</name>");
            soapBody.Append("<type>HostSystem</type>");
            soapBody.Append("<path>vm</path>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>visitFolders</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>rpToVm</name>");
            soapBody.Append("<type>ResourcePool</type>");
            soapBody.Append("<path>vm</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("</selectSet>");
            soapBody.Append("<selectSet xsi:type=\"TraversalSpec\">");
            soapBody.Append("<name>dcToDsf</name>");
            soapBody.Append("<type>Datacenter</type>");
            soapBody.Append("<path>datastoreFolder</path>");
            soapBody.Append("<skip>false</skip>");
            soapBody.Append("<selectSet>");
            soapBody.Append("<name>visitFolders</name>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</selectSet>");
            soapBody.Append("</objectSet>");
            soapBody.Append("</specSet>");
            soapBody.Append("</RetrieveProperties>");
            XmlDocument serviceResult = WebServiceCallXml(soapBody.ToString(), "soapenv:Body");

            //process hostsytem morefs
            int returnval = serviceResult.SelectNodes("//returnval").Count;
            // Each element is an object array of exactly two entries: the reference and the name.
            ArrayList props = new ArrayList();

            // Zero results give an empty list, and the caller prints no entries.
            if (returnval != 0)
            {
                // Declared outside the loop, so an entry whose type does not match keeps the
                // previous entry's name.
                string val = null;
                //We always want to return an arraylist with 2 entries, MoRef and HostName of each HostSystem
                for (int i = 0; i < returnval; i++)
                {
                    // returnval positions are 1-based in XPath, hence i + 1.
                    ManagedObjectReference incomingMor = new ManagedObjectReference();
                    incomingMor.type = serviceResult.SelectSingleNode(string.Format("//returnval[{0}]/obj", i + 1)).Attributes["type"].Value;
                    incomingMor.Value = serviceResult.SelectSingleNode(string.Format("//returnval[{0}]/obj", i + 1)).InnerText;

                    // entityType null would accept every returned object.
                    if (entityType == null || (entityType != null && incomingMor.type.Equals(entityType)))
                    {
                        val = serviceResult.SelectSingleNode(string.Format("//returnval[{0}]/propSet/val", i + 1)).InnerText;
                    }

                    props.Add(new object[] { incomingMor, val });
                }
            }
            return props;
        }

        /// <summary>
        /// Builds the three health count channels; the Warning States channel carries a warning
        /// flag when warnings exist or when hardware status was missing (warning true).
        /// </summary>
        private static string ConstructXMLHealthTree(int errorCounter, int warnCounter, int greenCounter, bool warning = false)
        {
            // Tabs here are converted to spaces by PrintOutput.
            string no_hardwareinfo_warn = "		<warning>1</warning>" + "\n";

            return "	<result>" + "\n" +
                    "		<channel>Normal States</channel>" + "\n" +
                    "		<unit>Count</unit>" + "\n" +
                    "		<float>0</float>" + "\n" +
                    "		<value>" + greenCounter + "</value>" + "\n" +
                    "	</result>" + "\n" +
                    "	<result>" + "\n" +
                    "		<channel>Warning States</channel>" + "\n" +
                    "		<unit>Count</unit>" + "\n" +
                    "		<float>0</float>" + "\n" +
                    "		<value>" + warnCounter + "</value>" + "\n" +
                    ((warnCounter.Equals(0) && !warning) ? "" : no_hardwareinfo_warn) +
                    "	</result>" + "\n" +
                    "	<result>" + "\n" +
                    "		<channel>Alert States</channel>" + "\n" +
                    "		<unit>Count</unit>" + "\n" +
                    "		<float>0</float>" + "\n" +
                    "		<value>" + errorCounter + "</value>" + "\n" +
                    "	</result>" + "\n";
        }

        /// <summary>
        /// Appends all channels to sXmlInput, with "CPU usage" first when checkCpu is set; a
        /// missing CPU channel ends the run with an error. The remaining channels follow in the
        /// dictionary's enumeration order.
        /// </summary>
        private void ConstructXMLTree(Dictionary<string, string> channels, bool checkCpu = true)
        {
            if (checkCpu)
            {
                try
                {
                    // Removing the CPU entry after appending keeps it from appearing twice in the
                    // loop below.
                    sXmlInput += channels["CPU usage"];
                    channels.Remove("CPU usage");
                }
                catch (KeyNotFoundException)
                {
                    // Exits through PrintOutput, so no channels are printed.
                    sErrorMessage = "performance statistics not available for this entity!";
                    PrintOutput((int)RESULT_CODE.ER);
                }
            }

            foreach (var element in channels)
            {
                sXmlInput += element.Value;
            }
        }

        /// <summary>
        /// Certificate callback installed by connect: a connection is accepted only when .NET
        /// reports no SSL policy errors.
        /// </summary>
        private bool validate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns true as soon as one sample text differs from "-1"; an all "-1" result means the
        /// entity delivered no data.
        /// </summary>
        private bool perfMetricAvailable(XmlDocument entity)
        {
            bool available = false;
            foreach (XmlNode node in entity.SelectNodes("//returnval/value/value"))
            {
                if (!node.InnerText.Equals("-1"))
                {
                    available = true;
                    break;
                }
            }
            return available;
        }
        #region logging methods

        //***   logging functions    ***

        public void LogMessageToFile(string msg, bool printDate = true, string delimiter = "######")
        {
            // Without debug mode nothing is written, so logging calls cost only this check.
            if (debug)
            {
                // The log file name is chosen at the first write, after arguments are parsed, so
                // it can include server and MOID.
                if (((string)setting["_logFile"]).Equals(""))
                {
                    initLogFileName();
                }

                // Each message is followed by the delimiter line; loadLogFile uses
                // "WebServiceResponse: " and "######" as boundaries, so changing either breaks
                // replay of logs.
                string outputstring = string.Format("{0}{1}{2}{1}", msg, Environment.NewLine, delimiter);
                if (printDate)
                {
                    // The timestamp is the time of day only, e.g. "14:03:27.1234567" before the
                    // message.
                    outputstring = string.Format("{0:G}:{1}{2}", DateTime.Now.TimeOfDay, Environment.NewLine, outputstring);
                }
                // Opens, appends and closes the file for each message.
                using (StreamWriter sw = File.AppendText((string)setting["_logFile"]))
                {
                    try
                    {
                        sw.Write(outputstring);
                    }
                    catch (IOException)
                    {
                        // One retry after 50 ms if the write hits an IOException; a second failure
                        // propagates.
                        Thread.Sleep(50);
                        sw.Write(outputstring);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the debug log path. Without -debugname: the log folder (or the executable's
        /// folder), assembly name, start time, ticks, server and a mode suffix, e.g.
        /// "&lt;folder&gt;/&lt;name&gt;_14_03_27_&lt;ticks&gt;_vc01_vm-42.log". With -debugname:
        /// that fixed name in the log folder, deleted first so each run starts a new file.
        /// </summary>
        private void initLogFileName()
        {
            if (((string)setting["_debugname"]).Equals(""))
            {
                Assembly assembly = Assembly.GetEntryAssembly();

                if (((string)setting["_logFolder"]).Equals(""))
                {
                    // Falls back to the executable's directory when no valid log folder was given.
                    setting["_logFolder"] = setting["_exePath"];
                }

                string logFile = Path.Combine((string)setting["_logFolder"], assembly.GetName().Name);
                string additional = string.Empty;

                // better readable debug-name
                if ((bool)setting["_list"])
                {
                    additional = (string)setting["_entityType"];
                }
                else if ((bool)setting["_health"])
                {
                    additional = setting["_moid"] + "_health";
                }
                else
                {
                    additional = (string)setting["_moid"];
                }

                // Ticks.ToString("000") prints all digits of the time-of-day ticks, which makes
                // names of runs starting in the same second distinct.
                string fileTimeFormat = string.Format("{0}_{1}_{2}_{3}", startTime.Hour.ToString("00"), startTime.Minute.ToString("00"), startTime.Second.ToString("00"), startTime.TimeOfDay.Ticks.ToString("000"));

                setting["_logFile"] = string.Format("{0}_{1}_{2}_{3}.log", logFile, fileTimeFormat, setting["_server"], additional);
            }
            else
            {
                // With -debugname but no log folder, the path is relative to the current working
                // directory.
                setting["_logFile"] = Path.Combine((string)setting["_logFolder"], (string)setting["_debugname"]);
                File.Delete((string)setting["_logFile"]);
            }
        }

        /// <summary>
        /// Deletes the current log file if one was created; used only by PrintOutput for successful
        /// runs with keepOnErrorOnly.
        /// </summary>
        private void cleanupLogfile()
        {
            string filename = (string)setting["_logFile"];
            if (!filename.Equals("") && File.Exists(filename))
            {
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Settings left out of the debug parameter dump, covering internal state such as the
        /// session ID, cached service content and replay data.
        /// </summary>
        private List<string> getNonPrintableSettingsForDebugLog()
        {
            return new List<string>() { "_sessionStore", "_alarm", "_keyPress", "_duration",
                                        "_sessionID", "_loggedIn", "_serviceContent", "_logfileresponses",
                                        "_logfileposition", "_exepath"
            };
        }

        /// <summary>
        /// Sets the log folder only for an existing directory; otherwise the default stays.
        /// Exceptions from the check end the run with S_EXCEPTION.
        /// </summary>
        private void checkLogPathExists(string spath)
        {
            try
            {
                if (Directory.Exists(spath))
                {
                    setting["_logFolder"] = spath;
                }
            }
            catch (Exception e)
            {
                sErrorMessage = e.Message;
                LogMessageToFile(e.Message);
                LogMessageToFile(spath, false, "######");
                LogMessageToFile(e.StackTrace, false, "######");
                PrintOutput((int)RESULT_CODE.S_EXCEPTION);
            }

        }

        #endregion

        /// <summary>
        /// Parses a payload string into an XmlDocument with namespace processing off, so prefixed
        /// names like "soapenv:Fault" are plain element names and XPath without prefix mapping
        /// works. An empty string throws an XmlException when loaded.
        /// </summary>
        private XmlDocument LoadXmlResponse(string result)
        {
            using (StringReader sreader = new StringReader(result))
            {
                // A null resolver keeps the parser from fetching any external DTDs or entities.
                using (XmlTextReader reader = new XmlTextReader(sreader) { Namespaces = false, XmlResolver = null })
                {
                    XmlDocument temp = new XmlDocument();
                    temp.Load(reader);

                    LogMessageToFile("Loaded var into xmlDoc");
                    return temp;
                }
            }
        }

        /// <summary>
        /// Builds a cache path per server and user:
        /// &lt;store&gt;/&lt;server&gt;_&lt;user&gt;/&lt;entity&gt;.garnovio, e.g. server "vc01"
        /// and user "DOMAIN\admin" give "&lt;store&gt;/vc01_DOMAIN_admin/sessionID.garnovio". An
        /// empty entity returns the directory itself, used by purgeSessionStore. Returns "" when no
        /// store is set.
        /// </summary>
        private string getSessionStorePathFor(string entity)
        {
            string returnPath = string.Empty;

            if (!((string)setting["_sessionStore"]).Equals(string.Empty))
            {
                // Backslashes become underscores so domain-qualified user names stay one directory
                // level.
                string pathServer = string.Format("{0}_{1}", setting["_server"], WebUtility.HtmlEncode((string)setting["_user"])).Replace("\\", "_");

                string suffix = "";
                if (entity.Length > 0)
                {
                    suffix = entity + ".garnovio";
                }

                returnPath = Path.Combine((string)setting["_sessionStore"], pathServer, suffix);
            }

            return returnPath;
        }

        /// <summary>
        /// Sets the session store to the given directory, creating it if needed; failure to create
        /// ends with ER, other exceptions with S_EXCEPTION.
        /// </summary>
        private void checkSessionPathExists(string spath)
        {
            try
            {
                if (Directory.Exists(spath))
                {
                    setting["_sessionStore"] = spath;
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(spath);
                        setting["_sessionStore"] = spath;
                    }
                    catch (SystemException e)
                    {
                        LogMessageToFile(e.Message);
                        LogMessageToFile(spath, false, "######");
                        LogMessageToFile(e.StackTrace, false, "######");
                        sErrorMessage = e.Message;
                        PrintOutput((int)RESULT_CODE.ER);
                    }
                }
            }
            catch (Exception e)
            {
                sErrorMessage = e.Message;
                LogMessageToFile(e.Message);
                LogMessageToFile(spath, false, "######");
                LogMessageToFile(e.StackTrace, false, "######");
                PrintOutput((int)RESULT_CODE.S_EXCEPTION);
            }
        }

        /// <summary>
        /// UTF-8 bytes to Base64; used to store the session ID on disk.
        /// </summary>
        public string EncodeBase64(string str)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Decodes Base64 as UTF-8; input that is not valid Base64 (FormatException) is returned
        /// unchanged, so -secpw also accepts a plain password.
        /// </summary>
        public string DecodeBase64(string str)
        {
            string decoded = string.Empty;
            try
            {
                decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(str));
            }
            catch (FormatException)
            {
                decoded = System.Text.Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(str));
            }
            return decoded;
        }

        /// <summary>
        /// Returns the last key enumerated in the named bucket, or "" when it is empty; the buckets
        /// normally hold one entry.
        /// </summary>
        private static string getKeyFromNestedDictionary(Dictionary<string, Dictionary<string, int>> counters, string name)
        {
            string key = string.Empty;
            foreach (string aKey in counters[name].Keys)
            {
                key = aKey;
            }
            return key;
        }

        /// <summary>
        /// Writes a cache file, creating its directory first; an empty path (no session store)
        /// makes it a no-op. One retry after 50 ms on IOException.
        /// </summary>
        private void writeResultToDisk(string content, string filepath)
        {
            if (!filepath.Equals(string.Empty))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                    File.WriteAllText(filepath, content);

                }
                // sometimes there is a race condition where both, the sensor and the workaround gets the info without content from place (1) and then wants to write the content back
                catch (IOException)
                {
                    LogMessageToFile(string.Format("### unable to write file {0}", filepath));
                    Thread.Sleep(50);

                    File.WriteAllText(filepath, content);
                    LogMessageToFile(string.Format("### finally written", filepath));
                }

            }
        }

        /// <summary>
        /// Builds the tables for printEntityCountersXml: PerfByID (counter key → "group.name") and
        /// units (counter key → unit key). From the server's catalogue it keeps counters with
        /// rollup average or summation whose group and name match a stats/types pair, dropping
        /// power for VMs, and caches the result per entity type as "PerfUnits_&lt;type&gt;".
        /// </summary>
        private void getAvailablePerformanceCounters(string entityType, out Hashtable PerfByID, out Hashtable units)
        {
            // PerfUnits
            XmlDocument content = new XmlDocument();

            // The cache is per entity type because the VM table omits power counters.
            string sessionStorePathForUnits = getSessionStorePathFor("PerfUnits_" + entityType);

            // retrieved from session?
            if (checkSessionAge(sessionStorePathForUnits))
            {
                LogMessageToFile("loading Units from session-pool");

                // A cached table is loaded as is and rebuilt into hashtables below.
                content.Load(sessionStorePathForUnits);
                LogMessageToFile(content.OuterXml);

            }
            else
            {
                //Get the performance counter informations from vcenter/Host
                LogMessageToFile("PrintEntityCounters -> retrieving available Performance counters");
                // Only average and summation rollups are considered; counters with other rollup
                // types are never queried.
                List<string> filters = new List<string> { "average", "summation" };
                XmlNodeList perfCounter = getAvailablePerformanceCounter(filters);

                LogMessageToFile("PrintEntityCounters -> collecting PerfByIDs and Units");

                PerfByID = new Hashtable();
                units = new Hashtable();

                string key, groupInfo, nameInfo, unitInfo;
                int i = 1;

                //create root-node for each performance counter
                XmlNode root = content.CreateNode(XmlNodeType.Element, "Items", null);
                // Items are stored as Item_1, Item_2, ..., each with Key, ID and Unit children.
                content.AppendChild(root);

                foreach (XmlNode node in perfCounter)
                {
                    LogMessageToFile(node.InnerXml);

                    // key is the server's numeric counter ID, which is what QueryPerf results
                    // reference.
                    key = node.SelectSingleNode("key").InnerText;
                    groupInfo = node.SelectSingleNode("groupInfo/key").InnerText;
                    nameInfo = node.SelectSingleNode("nameInfo/key").InnerText;
                    unitInfo = node.SelectSingleNode("unitInfo/key").InnerText;

                    //Store only required performance counts.
                    for (int j = 0; j < stats.Length; j++)
                    {
                        //Filter out only required performance counters and avoid partial patched performance counters uep to this
                        if ((stats[j] == groupInfo && types[j] == nameInfo))
                        {
                            // Check to see if performance counter is available
                            if (entityType.Equals("VirtualMachine") && stats[j] == "power")
                            {
                                // power.power is skipped for VMs; dummyXmlForPoweredOffState
                                // matches this by adding the Power placeholder only for hosts.
                                continue;
                            }
                            else
                            {
                                // fill result-xml
                                XmlNode counter = content.CreateElement(string.Format("Item_{0}", i));
                                // Key, ID and Unit are appended in this order for every item,
                                // which the read-back loop relies on.
                                XmlNode xKey = content.CreateElement("Key");
                                xKey.InnerText = key;
                                XmlNode id = content.CreateElement("ID");
                                id.InnerText = groupInfo + "." + nameInfo;
                                XmlNode type = content.CreateElement("Unit");
                                type.InnerText = unitInfo;
                                counter.AppendChild(xKey);
                                counter.AppendChild(id);
                                counter.AppendChild(type);
                                content.DocumentElement.AppendChild(counter);
                                i++;
                            }

                        }
                    }
                }

                //write perfUnits to session-store
                writeResultToDisk(content.OuterXml, sessionStorePathForUnits);
                LogMessageToFile("determined perfUnits and written to session-store");
            }

            // Rebuilt from the XML document in both the cached and fresh cases, so both paths
            // produce the same tables.
            PerfByID = new Hashtable();
            units = new Hashtable();

            // Zero items (no match or an empty cache) leave both tables empty, and no counters are
            // queried.
            XmlNodeList itemNodes = content.SelectSingleNode("//Items").ChildNodes;
            for (int i = 0; i < itemNodes.Count; i++)
            {
                // "//Key" searches the whole document, so index i picks the i-th Key, ID and Unit
                // in document order, which pairs them item by item because every item has all
                // three. A repeated counter key makes Hashtable.Add throw.
                PerfByID.Add(itemNodes[0].SelectNodes("//Key")[i].InnerText, itemNodes[0].SelectNodes("//ID")[i].InnerText);
                units.Add(itemNodes[0].SelectNodes("//Key")[i].InnerText, itemNodes[0].SelectNodes("//Unit")[i].InnerText);
            }

            LogMessageToFile("PrintEntityCounters -> collected PerfByIDs and Units");
        }
        
        /// <summary>
        /// Prints name, version and usage text to the console and ends the process with
        /// RESULT_CODE.WA.
        /// </summary>
        private static void ShowHelp()
        {
            FileVersionInfo appInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            // Version parts come from the executable's file version information.
            string program_name_and_version = string.Format("{0} {1}.{2}.{3}\n{4}\n{5}", appInfo.FileDescription, appInfo.ProductMajorPart, appInfo.ProductMinorPart, appInfo.ProductBuildPart, appInfo.Comments, appInfo.LegalCopyright);

            string program_help = ("Usage:\n\n" +
                  appInfo.FileDescription + " -s=<Name/IP address of vCenter/ESX(i) Server>   -h|-l=<vm/host>|-m=<MOID of vm/Host> [-i=<int>] -u=<username>   -p=<password>\n\n" +
                  "-s=\tName or IP of the computer running vCenter/ESX(i) server.\n\n" +
                  "-h\t  To get the host(VMware ESX(i) server) healthState\n\n" +
                  "-l=\t 'vm' to get the list of virtual machines running on VCenter/ESX(i) server\n\n" +
                  "\t\tor 'host' to get the list of hosts running on VCenter/ESX(i) server\n\n" +
                  "-m=\tMOID of the virtual machine/Host to get the statistics running on vCenter/ESX(i) server \n" +
                  "-o=\tUUID of the virtual machine/Host to get the statistics running on vCenter/ESX(i) 4.x server,\n" +
                  "\t\t!!!this can take much longer to run than using the MoID, just for backward-compatibility with old sensors!!!\n" +
                  "-u=\tUser-name of the user account that has access to the computer running vCenter/ESX(i) server\n" +
                  "-p=\tPassword of the user account that has access to the computer running vCenter/ESX(i) server\n\n" +
                  "optional parameters:\n" +
                  "-a=\tAlarm-handling if a virtual machine is powered off, defaults to 'ignore' valid values are 'ignore', 'warn' or 'error'\n" +
                  "-i=\tInterval for retrieving performance-data, defaults to 20 sec\n" +
                  "-v\tto set the health-state-result to verbose, returns the names of all good sensors\n\n" +
                  "Returns:\n" +
                  "Various channels of Virtual machine/Host running on vCenter/ESX(i) server\n").Replace("\t", "      ").Replace("\n", Environment.NewLine);

            Console.WriteLine(program_name_and_version.Replace("\n", Environment.NewLine));
            Console.WriteLine(program_help);

            Environment.Exit((int)RESULT_CODE.WA);
        }

        /// <summary>
        /// Prepares replay: collects every text between "WebServiceResponse: " and the next
        /// "######" from a debug log; WebServiceCall then returns these in order instead of calling
        /// the server. A missing file or no match leaves replay off.
        /// </summary>
        private static void loadLogFile(string logfilepath)
        {
            string content = string.Empty;

            if (File.Exists(logfilepath))
            {
                content = File.ReadAllText(logfilepath);
                // (?ms) lets the lazy match span lines, so each response ends at the first
                // delimiter after it.
                Regex logre = new Regex(string.Format(@"(?ms)(?<={0})(.*?)(?={1})", "WebServiceResponse: ", "######"));
                if (logre.IsMatch(content))
                {
                    MatchCollection matches = logre.Matches(content);
                    setting["_logfileresponses"] = matches;
                    setting["_logfileposition"] = 0;
                }
            }
        }

        /// <summary>
        /// Averages a CSV sample string as integers: "10,20,30" gives 20. Parts that do not parse
        /// as long still count in the divisor, e.g. "10,x" gives 5, and "1.5" counts as 0. An empty
        /// string gives 0. The division is integer, so "1,2" gives 1.
        /// </summary>
        static long parseDataAndCalculateAvg(string data, char separator = ',')
        {
            // Split always yields at least one element, so the Length check below always passes.
            Array aBulkData = data.Split(separator);

            long aggregated = 0;
            long ret = 0;

            foreach (string line in aBulkData)
            {
                long val = 0;
                if (long.TryParse(line, out val))
                {
                    aggregated += val;
                }
            }

            if (aBulkData.Length > 0)
            {
                ret = aggregated / aBulkData.Length;
            }

            return ret;
        }

        // very low level password obsfucation - just to be secure against plain-reading passwords in config-files. But the code is not really safe...
        static private string CalculateHashedPassword(string clearpwd)
        {
            using (var sha256 = SHA256.Create())
            {
                var hashedPassword = Convert.ToBase64String(sha256.ComputeHash(Encoding.Unicode.GetBytes(string.Format("{1}_{0}{1}", clearpwd, _salt))));
                // remove every 5th char from the hash, as we cannot truncate entire hash
                for (int i = 1; i < hashedPassword.Length; i += 5)
                {
                    // The string shrinks with every removal, so positions 1, 6, 11, ... refer to
                    // the shortened text; the 44-character Base64 of a 32-byte hash loses 8
                    // characters and keeps 36.
                    hashedPassword = hashedPassword.Remove(i, 1);
                }

                // Returns a 44-character Base64 string; the same password always gives the same
                // value, which is what the comparison in getSessionID needs.
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.Unicode.GetBytes(string.Format("{1}{0}_{1}", hashedPassword, _salt))));
            }
        }

        /// <summary>
        /// Restores a session ID from the session file only when the stored password hash matches
        /// the current password, so a changed password forces a new login. Returns the resulting
        /// setting["_sessionID"], "" when none is usable.
        /// </summary>
        private string getSessionID()
        {
            string sessionStorePath = getSessionStorePathFor("sessionID");

            if (File.Exists(sessionStorePath))
            {
                // if password does not match it must have changed. invalidate the sessionID
                setting["_sessionID"] = "";

                string storedPasswordHash = GetLine(sessionStorePath, 2);
                if (storedPasswordHash != null && storedPasswordHash.Equals(CalculateHashedPassword((string)setting["_password"])))
                {
                    setting["_sessionID"] = DecodeBase64(GetLine(sessionStorePath, 1));
                }
            }

            // needed as the log advances even after retrieving from log
            if (setting.ContainsKey("_logfileposition"))
            {
                setting["_logfileposition"] = (int)setting["_logfileposition"] + 1;
            }

            return (string)setting["_sessionID"];
        }

        /// <summary>
        /// Returns the given 1-based line of a text file, or null when the file has fewer lines.
        /// </summary>
        private string GetLine(string fileName, int line)
        {
            using (StreamReader sr = new StreamReader(fileName))
            {
                for (int i = 1; i < line; i++)
                    sr.ReadLine();
                return sr.ReadLine();
            }
        }


        /// <summary>
        /// Stores the ID in setting and persists it with the password hash; without a session store
        /// the path is empty and nothing is written.
        /// </summary>
        private void setSessionID(string sessionID)
        {
            setting["_sessionID"] = sessionID;

            string sessionStorePath = getSessionStorePathFor("sessionID");
            LogMessageToFile(string.Format("### storing sessionid to file: {0}", sessionStorePath));

            // The \r\n separator matches the line reading in GetLine.
            string filePersistence = string.Format("{0}\r\n{1}", EncodeBase64(sessionID), CalculateHashedPassword((string)setting["_password"]));

            writeResultToDisk(filePersistence, sessionStorePath);
        }

        /// <summary>
        /// tests if there is a valid session and repeats login upon NotAuthenticated ws-fault.
        /// 
        /// intended to be called prior to each webservicecall to check if session is invalid or if connection is admissible
        /// </summary>
        private void checkSession()
        {
            // Asks for the session manager's currentSession property; a response without propSet
            // means the session is not valid.
            ManagedObjectReference sessionManagerRef = getServiceReference("sessionManager");
            ManagedObjectReference propertyCollector = getServiceReference("propertyCollector");

            StringBuilder soapBody = new StringBuilder("<RetrieveProperties xmlns=\"" + setting["_xmlns"] + "\">");
            soapBody.Append(string.Format("<_this type=\"PropertyCollector\">{0}</_this>", propertyCollector.Value));
            soapBody.Append("<specSet>");
            soapBody.Append("<propSet>");
            soapBody.Append("<type>SessionManager</type>");
            soapBody.Append("<pathSet>currentSession</pathSet>");
            soapBody.Append("</propSet>");
            soapBody.Append("<objectSet>");
            soapBody.Append(string.Format("<obj type=\"SessionManager\">{0}</obj>", sessionManagerRef.Value));
            soapBody.Append("</objectSet>");
            soapBody.Append("</specSet>");
            soapBody.Append("</RetrieveProperties>");

            XmlDocument serviceResult = WebServiceCallXml(soapBody.ToString(), "soapenv:Body");

            // The absolute path relies on filterSoapPayload returning the
            // RetrievePropertiesResponse element as the document root.
            if (serviceResult.SelectSingleNode("/RetrievePropertiesResponse/returnval/propSet") == null)
            {
                // retry login
                purgeSessionStore();
                LogMessageToFile("retrying connection with new authentication");
                // Reconnecting logs in again; a fault in the check itself has already been handled
                // inside WebServiceCallXml.
                connect();
            }
        }

        /// <summary>
        /// True only when a session store is set, the file exists and it was written within the
        /// last expirationMinutes (20 by default); e.g. a file written 25 minutes ago counts as
        /// expired and is fetched again.
        /// </summary>
        private bool checkSessionAge(string sessionStorePath, int expirationMinutes = 20)
        {
            bool returnState = false;
            // Without a session store no cached file is ever used, even if one exists.
            if (!setting["_sessionStore"].Equals(""))
            {
                FileInfo datafile = new FileInfo(sessionStorePath);
                returnState = (datafile.Exists && datafile.LastWriteTime > DateTime.Now.AddMinutes(-expirationMinutes));
            }

            return returnState;
        }

        /// <summary>
        /// Deletes the whole cache directory for this server and user and clears cached service
        /// content and session ID, so the next connect reloads and logs in again. Does nothing when
        /// the directory does not exist.
        /// </summary>
        private void purgeSessionStore()
        {
            string path = getSessionStorePathFor("");

            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);

                LogMessageToFile("deleted SessionStore to refresh cached data");
                // Cleared only when the directory existed; otherwise service content and session
                // ID stay as they are.
                setting["_serviceContent"] = new XmlDocument();
                setting["_sessionID"] = "";
            }
        }

        /// <summary>
        /// Builds zero-valued placeholder results under the same channel names the performance path
        /// produces, so a stopped entity keeps its channel set. The warning tag goes only on CPU
        /// usage; hosts also get a Power channel.
        /// </summary>
        private static string dummyXmlForPoweredOffState(string entityType, string warntag)
        {
            string returnString = "	<result>" + "\n" +
                            "<channel>CPU usage</channel>" + "\n" +
                            "<unit>CPU</unit>" + "\n" +
                            "<float>1</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            warntag +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Datastore total WriteLatency</channel>" + "\n" +
                            "<unit>TimeResponse</unit>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Memory active</channel>" + "\n" +
                            "<unit>BytesMemory</unit>" + "\n" +
                            "<VolumeSize>KiloByte</VolumeSize>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Memory consumed</channel>" + "\n" +
                            "<unit>BytesMemory</unit>" + "\n" +
                            "<VolumeSize>KiloByte</VolumeSize>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Network transmitted</channel>" + "\n" +
                            "<unit>SpeedNet</unit>" + "\n" +
                            "<VolumeSize>KiloByte</VolumeSize>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Network received</channel>" + "\n" +
                            "<unit>SpeedNet</unit>" + "\n" +
                            "<VolumeSize>KiloByte</VolumeSize>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Datastore total ReadLatency</channel>" + "\n" +
                            "<unit>TimeResponse</unit>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n" +

                            "	<result>" + "\n" +
                            "<channel>Network usage</channel>" + "\n" +
                            "<unit>SpeedNet</unit>" + "\n" +
                            "<VolumeSize>KiloByte</VolumeSize>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n";
            // Power is added only for hosts, matching the VM exclusion in
            // getAvailablePerformanceCounters.
            if (entityType.Equals("HostSystem"))
            {
                returnString += "	<result>" + "\n" +
                            "<channel>Power</channel>" + "\n" +
                            "<unit>Custom</unit>" + "\n" +
                            "<CustomUnit>watt</CustomUnit>" + "\n" +
                            "<float>0</float>" + "\n" +
                            "<value>0</value>" + "\n" +
                            "</result>" + "\n";
            }

            return returnString;
        }


        /// <summary>
        /// Test mode (-t): outputs one channel and a summary containing non-ASCII characters
        /// through the normal output path, then exits with RESULT_CODE.WA.
        /// </summary>
        private void PrintTest()
        {
            sXmlInput += "	<result>" + "\n" +
                            "		<channel>" + "Test ÜÖÄ" + "</channel>" + "\n" +
                            "		<unit>Custom</unit>" + "\n" +
                            "		<value>0</value>" + "\n" +
                            "	</result>" + "\n";


            // Tabs become spaces and each ", " a line break, so every pair appears on its own
            // line; PrintOutput escapes and encodes the text.
            sXmlSummary =   "Ae\tÄ, ae\tä, Oe\tÖ, oe\tö, Ue\tÜ, ue\tü, ss\tß, at\t@, eur\t€ ".Replace("\t", "      ").Replace(", ", Environment.NewLine);
            PrintOutput((int)RESULT_CODE.WA);
        }
    }
}
