/*
 * Reads connection settings and an aggregate identifier from the command line, queries a storage
 * cluster's management API for aggregate attributes and performance counters, and prints one
 * sensor result to standard output. Main builds two request elements with the helper methods,
 * sends both through one NaServer, then finds the wanted aggregate in the attribute response. It
 * turns that aggregate's inode, space and RAID state, plus the counter values, into channel
 * results. Handled failures become an error-flagged Prtg whose text depends on the exception type.
 * When a debug path is given, raw responses and the final output also go to Utils.WriteDebug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Lordalix.Xml;
using NetApp.Manage;
using NetAppUtils;
using Lordalix.Config;
using System.IO;

namespace Lordalix
{
    class Program
    {
        /// <summary>
        /// Runs one scan per process in a fixed order: register config items, parse arguments, read
        /// values, configure the server, send both requests, locate the aggregate by index, then
        /// add channels.
        /// </summary>
        static void Main(string[] args)
        {
            Prtg p;
            String uuid;
            // Filled from the attribute response's attributes-list; the loop below leaves i
            // pointing at the selected entry.
            List<NaElement> aggrList = new List<NaElement>();
            // Name/value pairs from the counter response, searched by name when the channels are
            // built.
            List<ResultCounter> resultList = new List<ResultCounter>();
            // Set to true only when the Debug option holds a string; every WriteDebug call is
            // guarded by it.
            var debugging = false;
            // Config File
            var config = Lordalix.Config.Config.Instance;

            // Add config items
            config.Items.Add(new ConfigItem("Host", "host", "The host address of the server", isMandatory: true));
            config.Items.Add(new ConfigItem("User", "user", "The user to login", isMandatory: true));
            config.Items.Add(new ConfigItem("Password", "password", "The password for login", isMandatory: true));
            // Port defaults to 443 and is bounded to 1..65535.
            config.Items.Add(new ConfigItemInteger("Port", "port", "The port of the server", 443) { Minimum = 1, Maximum = 65535 });
            config.Items.Add(new ConfigItem("SensorID", "sensorid", "The ID of the sensor", isMandatory: true));
            // Stored as an integer and turned into a bool below, so 0 selects HTTP and any other
            // value selects HTTPS.
            config.Items.Add(new ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            config.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));
            config.Items.Add(new ConfigItem("AggrUUID", "aggruuid", "Aggregate UUID", isMandatory: true));
            config.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log", false));
            // Parse the arguments into config
            string errorMessage;
            // A parse failure, such as a missing mandatory item, prints an error sensor and exits
            // before any connection is attempted.
            if (!config.parseArguments(args, out errorMessage))
            {
                p = new Prtg($"error {errorMessage}", true);
                Console.WriteLine(p);
                return;
            }
            var host = config["Host"] as string;
            var user = config["User"] as string;
            var pwd = config["Password"] as string;
            var port = (int)config["port"];
            var timeout = (int)config["Timeout"];
            var https = Convert.ToBoolean(config["https"]);
            string debugPath = "";
            // debugPath stays empty and logging stays off unless the Debug option resolved to a
            // string.
            if (config["debug"] is string)
            {
                debugPath = config["debug"] as string;
                debugging = true;
            }
            try
            {
                // The transport, port, login style, timeout and credentials are all set below,
                // before the first InvokeElem call.
                NaServer s = new NaServer(host, 1, 21)
                {
                    ServerType = NaServer.SERVER_TYPE.FILER,
                };
                if (https)
                {
                    s.TransportType = NaServer.TRANSPORT_TYPE.HTTPS;
                }
                else
                {
                    s.TransportType = NaServer.TRANSPORT_TYPE.HTTP;
                }
                if (debugging) Utils.WriteDebug(debugPath, "TransportType: " + s.TransportType + "\n");
                s.Port = port;
                s.Style = NaServer.AUTH_STYLE.LOGIN_PASSWORD;
                s.TimeOut = timeout;
                // Credentials must be in place before InvokeElem, because each request
                // authenticates with them.
                s.SetAdminUser(user, pwd);
                uuid = config["aggruuid"] as string;
                // The attribute request is sent first and the counter request second, over the
                // same server object.
                NaElement aggrGetIterXi = buildAggrAttQuery();
                NaElement aggrGetIterXo = s.InvokeElem(aggrGetIterXi);
                if (debugging) Utils.WriteDebug(debugPath, aggrGetIterXo.ToPrettyString(" "));
                NaElement counterQueryXi = buildAggrPrfQuery(uuid);
                NaElement counterQueryXo = s.InvokeElem(counterQueryXi);
                if (debugging) Utils.WriteDebug(debugPath, counterQueryXo.ToPrettyString(" "));

                // Only when both responses lack a passed status is "No data" reported; if just one
                // fails, processing goes on and a failing lookup later lands in one of the catch
                // blocks.
                if (!aggrGetIterXo.GetAttr("status").Equals("passed") && !counterQueryXo.GetAttr("status").Equals("passed"))
                {
                    p = new Prtg("No data recieved", true);
                    if (debugging) Utils.WriteDebug(debugPath, p.ToString());
                    Console.WriteLine(p);
                    return;
                }

                // Starts the success result that channels are added to; a catch block replaces it
                // with an error result, discarding any channels already added.
                p = new Prtg("OK");


                // Get all the aggregates.
                aggrList = aggrGetIterXo.GetChildByName("attributes-list").GetChildren();
                var count = aggrList.Count;
                // An empty attribute list ends the scan with an error before the search loop.
                if (count == 0)
                {
                    p = new Prtg(" No information available ", true);
                    Console.WriteLine(p);
                    return;
                }
                if (debugging) Utils.WriteDebug(debugPath, "Count of num records: " + count + "\n");
                // Index of the candidate aggregate; it stays at the matching position when the
                // loop breaks.
                int i = 0;
                // Iterate through all aggregates looking for the aggregate that matches the uuid
                foreach (NaElement e in aggrList)
                {
                    var retrUuid = e.GetChildContent("aggregate-uuid");
                    var retrName = e.GetChildContent("aggregate-name");
                    // Primary match: the aggregate's UUID equals the configured string exactly.
                    if (retrUuid.Equals(uuid))
                    {

                        break;
                    }
                    // The configured value also selects an aggregate when that aggregate's name is
                    // one of its colon-separated parts, not only when it equals the identifier.
                    if (uuid.Split(':').Contains(retrName))
                    {

                        break;
                    }
                    // i advances only past non-matching entries, so reaching count means nothing
                    // matched. With count 3 and no match, i goes 1, 2, 3 and the error names the
                    // last UUID checked.
                    if (++i >= count)
                    {
                        if (count == 0)
                        {
                            p = new Prtg(" No information available ", true);
                            Console.WriteLine(p);
                            return;
                        }
                        if (debugging) Utils.WriteDebug(debugPath, " No uuid matching " + uuid + " : " + retrUuid);
                        p = new Prtg(" No uuid matching " + uuid + " : " + retrUuid, true);
                        Console.WriteLine(p);
                        return;
                    }
                }
                // files-total, files-used
                var filesTotal = aggrList[i].GetChildByName("aggr-inode-attributes").GetChildContent("files-total");
                var filesUsed = aggrList[i].GetChildByName("aggr-inode-attributes").GetChildContent("files-used");
                // size-available, size-total, size-used
                var sizeAvail = aggrList[i].GetChildByName("aggr-space-attributes").GetChildContent("size-available");
                var sizeTotal = aggrList[i].GetChildByName("aggr-space-attributes").GetChildContent("size-total");
                var sizeUsed = aggrList[i].GetChildByName("aggr-space-attributes").GetChildContent("size-used");
                int status;
                // Maps the RAID state to a number for the lookup channel: online 0, offline 1,
                // restrict 2, any other state 3.
                switch (aggrList[i].GetChildByName("aggr-raid-attributes").GetChildContent("state"))
                {
                    case "online":
                        status = 0;
                        break;
                    case "offline":
                        status = 1;
                        break;
                    case "restrict":
                        status = 2;
                        break;
                    default:
                        status = 3;
                        break;
                }
                // Reads the counters of the single instance-data entry; the request named exactly
                // one instance.
                var counters = counterQueryXo.GetChildByName("instances").GetChildByName("instance-data").GetChildByName("counters").GetChildren();
                foreach (NaElement e in counters)
                {
                    // Each counter becomes one ResultCounter holding its name and raw string
                    // value.
                    resultList.Add(new ResultCounter(e.GetChildContent("name"), e.GetChildContent("value")));
                }

                // Files
                p.Results.Add(new Result("Files ", (float)Utils.Convert<ulong>(filesUsed, "files used"))
                {
                    Unit = UnitType.Count,
                });
                // Bytes Free
                p.Results.Add(new Result("Bytes Free", (float)Utils.Convert<ulong>(sizeAvail, "byte free"))
                {
                    Unit = UnitType.BytesDisk,
                    VolumeSize = SizeType.MegaByte,
                    Mode = ModeType.Absolute,
                    DecimalMode = DecimalModeType.Auto
                });
                // Bytes Free %
                var availPercent = Utils.Convert<Double>(sizeAvail, "size av") / Utils.Convert<Double>(sizeTotal, "size total") * 100;
                p.Results.Add(new Result("Bytes Free %", availPercent)
                {
                    Unit = UnitType.Percent,
                    LimitMode = true,
                    LimitMinWarning = 10,
                    LimitMinError = 5,
                    DecimalMode = DecimalModeType.Auto
                });
                // Blocks Read
                var blocksRead = Utils.Convert<ulong>(resultList.Find(result => result.Name == "user_read_blocks").Result, "blocks read");
                // The cluster returns a running total. Difference mode makes the monitoring system
                // show the change since the previous scan. Converting to double keeps about 15
                // significant digits.
                p.Results.Add(new Result("Blocks read", (double)blocksRead)
                {
                    Unit = UnitType.Count,
                    Mode = ModeType.Difference,
                    ValueLookup = "",
                });
                // Blocks Write
                var blocksWrite = Utils.Convert<ulong>(resultList.Find(result => result.Name == "user_write_blocks").Result, "blocks written");
                // Write-block total, also shown in Difference mode so each scan reports the change
                // since the last one.
                p.Results.Add(new Result("Blocks written", (double)blocksWrite)
                {
                    Unit = UnitType.Count,
                    Mode = ModeType.Difference,
                    ValueLookup = "",
                });
                // User Reads
                var reads = Utils.Convert<ulong>(resultList.Find(result => result.Name == "user_reads").Result, "user reads");
                // Read-operation total, reported as a change between scans.
                p.Results.Add(new Result("User reads ", (double)reads)
                {
                    Unit = UnitType.Count,
                    Mode = ModeType.Difference,
                    ValueLookup = "",
                });
                // User Writes
                var writes = Utils.Convert<ulong>(resultList.Find(result => result.Name == "user_writes").Result, "user writes");
                // Write-operation total, reported as a change between scans.
                p.Results.Add(new Result("User writes", (double)writes)
                {
                    Unit = UnitType.Count,
                    Mode = ModeType.Difference,
                    ValueLookup = "",
                });
                // The numeric state from the switch above is shown through the standard
                // aggregate-state lookup.
                p.Results.Add(new Result("Aggregate State", status)
                {
                    Unit = UnitType.Custom,
                    ValueLookup = "prtg.standardlookups.netapp.aggrstate"
                });
            }
            catch (TimeoutException e)
            {
                // The specific API exception types are caught before the general Exception
                // handler; each one produces a distinct error prefix.
                p = new Prtg("Timeout" + e.Message, true);
            }
            catch (NaAuthException e)
            {
                p = new Prtg("Bad login/password " + e.Message, true);
            }
            catch (NaApiFailedException e)
            {
                p = new Prtg("API failed (" + e.Message + ")", true);
            }
            catch (NaProtocolException e)
            {
                p = new Prtg("Protocol Error " + e.Message, true);
            }
            catch (Exception e)
            {
                // Catches anything else, including failed conversions or missing response elements
                // during channel building.
                p = new Prtg("Error " + e.Message, true);
            }

            if (debugging) Utils.WriteDebug(debugPath, p.ToString());
            // Prints either the success result with its channels or the error result that replaced
            // it.
            Console.WriteLine(p.ToString());
        }

        /// <summary>
        /// Builds a perf-object-get-instances request for the aggregate object, asking for four
        /// counters of one instance. The configured string is used as the instance UUID as is, even
        /// when the aggregate was selected by name.
        /// </summary>
        private static NaElement buildAggrPrfQuery(String uuid)
        {
            NaElement xi = new NaElement("perf-object-get-instances");
            // <counters>
            NaElement counters = new NaElement("counters");
            xi.AddChildElement(counters);
            // <counter>
            NaElement counter = new NaElement("counter");
            // All four counter names go into one counter element as a comma-separated list, and
            // Main later looks up each of these names.
            string counterString = "user_read_blocks,user_reads,user_write_blocks,user_writes";
            counter.SetContent(counterString);
            counters.AddChildElement(counter);
            // <instance-uuids>
            NaElement instanceUuids = new NaElement("instance-uuids");
            xi.AddChildElement(instanceUuids);
            // <instance-uuid>
            instanceUuids.AddNewChild("instance-uuid", uuid);
            // Objectname needs to be specified
            xi.AddNewChild("objectname", "aggregate");
            xi.AddNewChild("privilege-level", "");
            return xi;
        }

        /// <summary>
        /// Builds an aggr-get-iter request whose desired-attributes template lists only the fields
        /// Main reads: inode counts, space sizes, name, UUID and RAID state. It has no query
        /// filter, so matching the wanted aggregate happens in Main.
        /// </summary>
        private static NaElement buildAggrAttQuery()
        {
            NaElement xi = new NaElement("aggr-get-iter");
            // <desired-attributes>
            NaElement desAtts = new NaElement("desired-attributes");
            xi.AddChildElement(desAtts);
            // <aggr-attributes>
            NaElement aggrAtts = new NaElement("aggr-attributes");
            desAtts.AddChildElement(aggrAtts);
            // <aggr-inode-attributes>
            NaElement aggrInodeAtts = new NaElement("aggr-inode-attributes");
            aggrAtts.AddChildElement(aggrInodeAtts);
            NaElement filesTotal = new NaElement("files-total");
            NaElement filesUsed = new NaElement("files-used");
            aggrInodeAtts.AddChildElement(filesTotal);
            aggrInodeAtts.AddChildElement(filesUsed);
            // <aggr-space-attributes>
            NaElement aggrSpaceAtts = new NaElement("aggr-space-attributes");
            aggrAtts.AddChildElement(aggrSpaceAtts);
            NaElement sizeAvail = new NaElement("size-available");
            NaElement sizeTotal = new NaElement("size-total");
            NaElement sizeUsed = new NaElement("size-used");
            aggrSpaceAtts.AddChildElement(sizeAvail);
            aggrSpaceAtts.AddChildElement(sizeTotal);
            aggrSpaceAtts.AddChildElement(sizeUsed);
            // Name and UUID are both requested because Main can match on either one.
            NaElement aggName = new NaElement("aggregate-name");
            aggrAtts.AddChildElement(aggName);
            NaElement aggUuid = new NaElement("aggregate-uuid");
            aggrAtts.AddChildElement(aggUuid);
            NaElement aggrRaidAtt = new NaElement("aggr-raid-attributes");
            aggrAtts.AddChildElement(aggrRaidAtt);
            NaElement aggState = new NaElement("state");
            aggrRaidAtt.AddChildElement(aggState);
            return xi;
        }
    }
}
