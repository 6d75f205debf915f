/*
 * Runs GarvoTia's sensor as a process against one VSphere server shared by the class and restored
 * by Serve for every test instance. Sensor adds the server address, the user and the TRUST
 * environment to each run, so the stub's certificate is accepted. Runs that must not reach the
 * server, or must meet an untrusted certificate, call Run.Program directly. The folder is new for
 * each test instance and serves as session store or debug folder. The expected exit codes are
 * those of RESULT_CODE: 0 OK, 1 warning, 2 error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Sensors.Tests
{
    /// <summary>
    /// GarvoTia's Sensor runs as a process against the stand-in vCenter/ESXi server. It trusts the
    /// system's certificates, so SSL_CERT_FILE names the stand-in's.
    /// </summary>
    public class VirtualisationTests : IClassFixture<VSphere>
    {
        private static readonly string SENSOR = Run.Dll("GarvoTia", "GarvoTia");
        private static readonly Dictionary<string, string> TRUST = new Dictionary<string, string>
        {
            ["SSL_CERT_FILE"] = Path.Combine(Run.Root, "stubs", "VSphere", "cert.pem")
        };

        private readonly VSphere server;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public VirtualisationTests(VSphere server)
        {
            this.server = server;
            server.Serve();
        }

        private (int ExitCode, string Output) Sensor(params string[] args)
        {
            // Test arguments follow the address and user, and -p is left to each test, so wrong
            // and absent passwords can be tried.
            return Run.Program(SENSOR, TRUST, new[] { "-s=127.0.0.1:" + server.Port, "-u=monitor" }.Concat(args).ToArray());
        }

        [Fact]
        public void TestOutputAndHelpNeedNoServer()
        {
            // The test output needs no connection. It exits with 1, and the channel name with
            // umlauts and the euro sign check that text survives the UTF-8 output.
            var test = Run.Program(SENSOR, null, "-t");
            Assert.Equal(1, test.ExitCode);
            Assert.Equal("0", Run.Channels(test.Output)["Test ÜÖÄ"]);
            Assert.Contains("eur      €", test.Output);

            // -l=vm with a user but no server address prints the usage text and exits with 1.
            var help = Run.Program(SENSOR, null, "-l=vm", "-u=monitor");
            Assert.Equal(1, help.ExitCode);
            Assert.Contains("Usage:", help.Output);
        }

        [Fact]
        public void CheckLogsInAndFindsTheSession()
        {
            // -c only logs in and checks the session; success exits 0 with the text OK.
            var check = Sensor("-p=secret", "-c");

            Assert.Equal(0, check.ExitCode);
            Assert.Equal("OK", Run.Text(check.Output));
        }

        private static string Names(string xml)
        {
            // Collects every name element in document order, joined by spaces, so the sort order
            // of a listing is compared.
            return string.Join(" ", XDocument.Parse(xml).Descendants("name").Select(name => name.Value));
        }

        [Fact]
        public void ListsNameEachEntitySortedByName()
        {
            string vms = Sensor("-p=secret", "-l=vm").Output;
            Assert.Equal("backup01 db01 web01", Names(vms));
            // The exact text fixes the layout: each entity's name is followed on the next line by
            // its id, indented four spaces.
            Assert.Contains("<name>backup01</name>\n    <id>vm-23</id>", vms);
            Assert.Equal("esx01.lab.local esx02.lab.local", Names(Sensor("-p=secret", "-l=host").Output));
            Assert.Contains("<name>ds-nfs01</name>\n    <id>datastore-32</id>", Sensor("-p=secret", "-l=datastore").Output);
        }

        [Fact]
        public void HealthCountsTheHostSensorsByState()
        {
            var warned = Sensor("-p=secret", "-h", "-m=host-10");
            var channels = Run.Channels(warned.Output);
            // A single warning state makes the run exit 1, and the text names the element in that
            // state.
            Assert.Equal(1, warned.ExitCode);
            Assert.Equal(new[] { "3", "1", "0" }, new[] { channels["Normal States"], channels["Warning States"], channels["Alert States"] });
            Assert.Equal("Warning. 1 element returns a warning state: Fan 3", Run.Text(warned.Output));

            // -warnfilter with the element's name drops Fan 3 from the warning count, so the run
            // exits 0. With -v the text names the good elements and counts the filtered warning.
            var filtered = Sensor("-p=secret", "-h", "-m=host-10", "-warnfilter=Fan 3", "-v");
            Assert.Equal(0, filtered.ExitCode);
            Assert.Equal("0", Run.Channels(filtered.Output)["Warning States"]);
            Assert.Equal("OK. 3 elements return a good state: CPU 1; Memory; CPU1 Temp. Items that are not shown due to filter settings: 1 warning",
                Run.Text(filtered.Output));
        }

        [Fact]
        public void HostPerformanceChannelsComeFromMetricsAndSummary()
        {
            var channels = Run.Channels(Sensor("-p=secret", "-m=host-10").Output);

            Assert.Equal("25", channels["CPU usage"]);
            Assert.Equal("2", channels["CPU ready (Percent)"]);
            Assert.Equal("50", channels["Memory consumed (Percent)"]);
            Assert.Equal("34359738368", channels["Memory consumed"]);
            Assert.Equal("0", channels["Memory Balloon"]);
            Assert.Equal("524288", channels["Network usage"]);
            Assert.Equal("1048576", channels["Disk read"]);
            Assert.Equal("5", channels["Datastore total ReadLatency"]);
            Assert.Equal("350", channels["Power"]);

            // Raising the server's version string in the data leaves CPU ready at 2.
            server.Serve("version=\"6.5\"", "version=\"8.0.2.0\"");
            Assert.Equal("2", Run.Channels(Sensor("-p=secret", "-m=host-10").Output)["CPU ready (Percent)"]);
        }

        [Fact]
        public void VmPerformanceChannelsComeFromMetricsAndSummary()
        {
            // Unlike the host, the VM shows a non-zero balloon value and has no Power channel.
            var channels = Run.Channels(Sensor("-p=secret", "-m=vm-21").Output);
            Assert.Equal("25", channels["CPU usage"]);
            Assert.Equal("50", channels["Memory consumed (Percent)"]);
            Assert.Equal("536870912", channels["Memory Balloon"]);
            Assert.Equal("3", channels["Datastore total ReadLatency"]);
            Assert.False(channels.ContainsKey("Power"));

            // Without maxCpuUsage the VM's maximum is its CPUs times its host's cpuMhz.
            Assert.Equal("25", Run.Channels(Sensor("-p=secret", "-m=vm-22").Output)["CPU usage"]);
        }

        [Fact]
        public void PoweredOffVmFollowsTheAlarmSetting()
        {
            // With -a=ignore a powered-off VM is OK with zero CPU usage. warn gives exit 1 and a
            // warning element; error gives exit 2 with the same sentence as text.
            var ignored = Sensor("-p=secret", "-m=vm-23", "-a=ignore");
            Assert.Equal(0, ignored.ExitCode);
            Assert.Equal("OK (The Virtual Machine is powered Off)", Run.Text(ignored.Output));
            Assert.Equal("0", Run.Channels(ignored.Output)["CPU usage"]);

            var warned = Sensor("-p=secret", "-m=vm-23", "-a=warn");
            Assert.Equal(1, warned.ExitCode);
            Assert.Contains("<warning>1</warning>", warned.Output);

            var failed = Sensor("-p=secret", "-m=vm-23", "-a=error");
            Assert.Equal(2, failed.ExitCode);
            Assert.Contains("<error>2</error>", failed.Output);
            Assert.Equal("The Virtual Machine is powered Off", Run.Text(failed.Output));
        }

        [Fact]
        public void DatastoreChannelsComeFromItsSummary()
        {
            var channels = Run.Channels(Sensor("-p=secret", "-m=datastore-31").Output);

            // Free Space is a percentage beside the byte count in Free Bytes, and Total
            // Provisioned may be a fraction such as 87.5.
            Assert.Equal("25", channels["Free Space"]);
            Assert.Equal("274877906944", channels["Free Bytes"]);
            Assert.Equal("87.5", channels["Total Provisioned"]);
            Assert.Equal("137438953472", channels["Uncommitted Bytes"]);
            Assert.Equal("1099511627776", channels["Available Capacity"]);
            Assert.Equal("1", channels["Accessible"]);
            // datastore-32 reports Accessible 2, where datastore-31 reports 1.
            Assert.Equal("2", Run.Channels(Sensor("-p=secret", "-m=datastore-32").Output)["Accessible"]);
        }

        [Fact]
        public void SessionStoreKeepsTheSessionAndLogsInAgainAfterTheServerForgotIt()
        {
            string stored = Path.Combine(folder, "127.0.0.1:" + server.Port + "_monitor", "sessionID.garnovio");
            Assert.Equal("OK", Run.Text(Sensor("-p=secret", "-c", "-sessionstore=" + folder).Output));
            string session = File.ReadAllText(stored);

            // A second run reuses the stored session, so the file is unchanged.
            Assert.Equal("OK", Run.Text(Sensor("-p=secret", "-c", "-sessionstore=" + folder).Output));
            Assert.Equal(session, File.ReadAllText(stored));

            // Restarting the server process loses its sessions. The sensor logs in again and
            // stores a new session; later tests of the class use the restarted process.
            server.Restart();
            Assert.Equal("OK", Run.Text(Sensor("-p=secret", "-c", "-sessionstore=" + folder).Output));
            Assert.NotEqual(session, File.ReadAllText(stored));
        }

        [Fact]
        public void SessionStoreKeepsTheMetricsAndCountersOfEachEntityApart()
        {
            // The VM run fills the store first, and the host run must still report its own disk
            // read and power values.
            Sensor("-p=secret", "-m=vm-21", "-sessionstore=" + folder);
            var channels = Run.Channels(Sensor("-p=secret", "-m=host-10", "-sessionstore=" + folder).Output);

            Assert.Equal("1048576", channels["Disk read"]);
            Assert.Equal("350", channels["Power"]);
        }

        [Fact]
        public void ServerCertificateThatTheSystemDoesNotTrustIsRefused()
        {
            // The stored API version skips the load of vimServiceVersions.xml, so the SOAP call meets the certificate.
            Assert.Equal("OK", Run.Text(Sensor("-p=secret", "-c", "-sessionstore=" + folder).Output));

            // Without TRUST the system's certificates apply, so the handshake fails and the run
            // exits 2 with the SSL error as its text.
            var refused = Run.Program(SENSOR, null, "-s=127.0.0.1:" + server.Port, "-u=monitor", "-p=secret", "-c", "-sessionstore=" + folder);
            Assert.Equal(2, refused.ExitCode);
            Assert.StartsWith("The SSL connection could not be established", Run.Text(refused.Output));
        }

        [Fact]
        public void DebugLogIsReplayedInOrderByLogfile()
        {
            // The folder is created before the run, which writes a single .log file into it and
            // starts its text with a warning.
            Directory.CreateDirectory(folder);
            var logged = Sensor("-p=secret", "-l=host", "-debug=" + folder);
            Assert.StartsWith("Warning: DebugMode enabled!", Run.Text(logged.Output));
            // Single fails unless exactly one log file was written.
            string log = Directory.GetFiles(folder, "*.log").Single();
            Assert.Contains("WebServiceResponse: ", File.ReadAllText(log));

            // A wrong password and an unknown session would fail against the server.
            var replayed = Sensor("-p=wrong", "-l=host", "-session=unknown", "-logfile=" + log);

            Assert.Equal(0, replayed.ExitCode);
            // The replay succeeds and matches the live listing, so the hosts come from the log and
            // not from the server.
            Assert.Equal("esx01.lab.local esx02.lab.local", Names(replayed.Output));
        }

        [Fact]
        public void FailuresArePrintedAsErrorXml()
        {
            // A wrong password exits 2 with the server's login fault as text.
            var refused = Sensor("-p=wrong", "-c");
            Assert.Equal(2, refused.ExitCode);
            Assert.Equal("Cannot complete login due to an incorrect user name or password.", Run.Text(refused.Output));

            // Without -u and -p the sensor asks for the credentials instead of connecting; the
            // address given here has no port.
            Assert.Equal("Please enter the VMware user and password in the device", Run.Text(Run.Program(SENSOR, null, "-h", "-m=host-10", "-s=127.0.0.1").Output));
            // Without -s the run fails on the missing URL.
            Assert.Equal("missing necessary parameter URL", Run.Text(Run.Program(SENSOR, null, "-h", "-u=monitor", "-p=secret").Output));
        }
    }
}
