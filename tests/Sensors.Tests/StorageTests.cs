/*
 * Runs the aggregate, node and instances sensors as separate processes against one Filer shared by
 * the class. Each test instance first restores the Filer's data with Serve and may then rewrite
 * it; Run parses the channels and texts the sensors print. Every run gets the same login arguments
 * first. Node runs keep their counters in a cache folder that is new for each test, so no test
 * sees another's cache.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Sensors.Tests
{
    /// <summary>
    /// The storage sensors Lordalix.Aggregate, .Node and .Instances run as processes against the stand-in storage cluster.
    /// </summary>
    public class StorageTests : IClassFixture<Filer>
    {
        private static readonly string AGGREGATE = Run.Dll("Lordalix.Aggregate", "Lordalix.Aggregate");
        private static readonly string NODE = Run.Dll("Lordalix.Node", "Lordalix.Node");
        private static readonly string INSTANCES = Run.Dll("Lordalix.Instances", "Lordalix.Instances");

        private readonly Filer filer;
        private readonly string cache = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";

        /// <summary>
        /// xUnit creates the class once per test, so this runs before each test and undoes the
        /// previous test's rewrite.
        /// </summary>
        public StorageTests(Filer filer)
        {
            this.filer = filer;
            filer.Serve();
        }

        private string Sensor(string dll, params string[] args)
        {
            // Test arguments follow these, so a repeated name such as -password=wrong or -port=1
            // replaces the value given here, as the failure test relies on.
            string[] login = { "-host=127.0.0.1", "-port=" + filer.Port, "-https=0", "-user=monitor", "-password=secret" };
            return Run.Program(dll, null, login.Concat(args).ToArray()).Output;
        }

        [Fact]
        public void AggregateChannelsAreComputedFromTheAggregateChosenByUuid()
        {
            var channels = Run.Channels(Sensor(AGGREGATE, "-sensorid=1", "-aggruuid=2f1c7a9e-3b5d-4e6f-8a9b-0c1d2e3f4a51"));

            // Channel names must match exactly, including the trailing space in "Files " and "User
            // reads ".
            Assert.Equal("96", channels["Files "]);
            Assert.Equal("25", channels["Bytes Free %"]);
            Assert.Equal("123456", channels["Blocks read"]);
            Assert.Equal("654321", channels["Blocks written"]);
            Assert.Equal("4567", channels["User reads "]);
            Assert.Equal("7654", channels["User writes"]);
            Assert.Equal("0", channels["Aggregate State"]);
            // Bytes Free is only checked to exist, not compared.
            Assert.True(channels.ContainsKey("Bytes Free"));
        }

        [Fact]
        public void AggregateIsChosenByANameTheValueContainsBeyondTheFirstRecord()
        {
            // The value holds the second aggregate's name aggr2 rather than a plain uuid, and the
            // match still reaches past the first record.
            var channels = Run.Channels(Sensor(AGGREGATE, "-sensorid=1", "-aggruuid=node-02:kernel:aggr2"));

            Assert.Equal("2048", channels["Files "]);
            Assert.Equal("80", channels["Bytes Free %"]);
            Assert.Equal("500", channels["User writes"]);
        }

        [Fact]
        public void AggregateMatchingNothingIsAnError()
        {
            string output = Sensor(AGGREGATE, "-sensorid=1", "-aggruuid=aggr9");

            Assert.Contains("<error>1</error>", output);
            // The text starts with the value asked for, and the output carries an error element.
            Assert.Equal("No uuid matching aggr9 : 7d4e2b1a-9c8f-4a6e-b5d4-3c2b1a0f9e82", Run.Text(output));
        }

        [Fact]
        public void NodeSeedsItsCacheThenReportsCpuFromTheRiseOfItsCounters()
        {
            var first = Run.Channels(Sensor(NODE, "-sensorid=7", "-cache=" + cache));
            // The first run only seeds the cache file, which is named after the sensor id; with no
            // earlier reading there is no CPU channel yet.
            Assert.Equal("68719476736", first["Memory"]);
            Assert.Equal("864000", first["Uptime"]);
            Assert.False(first.ContainsKey("CPU"));
            Assert.True(File.Exists(cache + "Cache of Sensor 7.xml"));

            // Before the second run the two counter values rise by 4,000,000 and 1,000,000. The
            // sensor derives its CPU figure of 50 from these rises and the values kept in the
            // cache.
            filer.Serve(">800000000<", ">804000000<", ">2000000000<", ">2001000000<");
            var second = Run.Channels(Sensor(NODE, "-sensorid=7", "-cache=" + cache));

            Assert.Equal("50", second["CPU"]);
        }

        [Fact]
        public void NodeGivenByUuidIsTheOneMeasured()
        {
            // This uuid picks node-02, whose memory and uptime differ from those the first node
            // gives in the other tests.
            var channels = Run.Channels(Sensor(NODE, "-sensorid=1", "-cache=" + cache, "-nodeuuid=node-02:kernel:system"));

            Assert.Equal("34359738368", channels["Memory"]);
            Assert.Equal("432000", channels["Uptime"]);
        }

        [Fact]
        public void NodeBeforeMajorVersion3UsesTheSystemObjectAndHasNoMemory()
        {
            // Lowering the major version sends the node sensor to the system object, which gives
            // another uptime and no memory channel.
            filer.Serve("<major>3</major>", "<major>2</major>");

            var channels = Run.Channels(Sensor(NODE, "-sensorid=1", "-cache=" + cache));

            Assert.Equal("86400", channels["Uptime"]);
            Assert.False(channels.ContainsKey("Memory"));
        }

        [Fact]
        public void NewerGenerationWithALowMajorUsesTheSystemNodeObject()
        {
            // With generation 9 and major 1 the listing still starts with node-01, and the memory
            // channel is present as with the unchanged data.
            filer.Serve("<generation>8</generation>", "<generation>9</generation>", "<major>3</major>", "<major>1</major>");

            Assert.StartsWith("<PRTG><system><Name>node-01</Name>", Sensor(INSTANCES, "-act=system"));
            Assert.Equal("68719476736", Run.Channels(Sensor(NODE, "-sensorid=1", "-cache=" + cache))["Memory"]);
        }

        [Fact]
        public void InstancesAreListedForEachAction()
        {
            // The whole listing is compared, so the order and the absence of whitespace between
            // elements both count.
            Assert.Equal("<PRTG><aggr><Name>aggr1</Name><UUID>2f1c7a9e-3b5d-4e6f-8a9b-0c1d2e3f4a51</UUID></aggr>"
                + "<aggr><Name>aggr2</Name><UUID>node-02:kernel:aggr2</UUID></aggr></PRTG>", Sensor(INSTANCES, "-act=aggr").Trim());
            Assert.StartsWith("<PRTG><system><Name>node-01</Name><UUID>node-01:kernel:system</UUID></system><system><Name>node-02</Name>", Sensor(INSTANCES, "-act=system"));
            // Splitting at each disk entry whose name starts with 1.0. gives one part more than
            // there are entries, so three entries give four parts.
            Assert.Equal(3, Sensor(INSTANCES, "-act=disk").Split("<disk><Name>1.0.").Length - 1);
        }

        [Fact]
        public void InstancesOfAnEmptyObjectAreReportedAsNotAvailable()
        {
            // The disk element is closed empty and its children move to a new element named
            // unused, which leaves disk with no instances.
            filer.Serve("<perf-object name=\"disk\">", "<perf-object name=\"disk\"/><perf-object name=\"unused\">");

            string output = Sensor(INSTANCES, "-act=disk");

            // An object without instances is reported as text only, not as an error.
            Assert.DoesNotContain("<error>", output);
            Assert.Equal("No \"disk\" information available", Run.Text(output));
        }

        [Fact]
        public void FailuresArePrintedAsErrorXml()
        {
            Assert.StartsWith("Bad login/password ", Run.Text(Sensor(AGGREGATE, "-sensorid=1", "-aggruuid=aggr1", "-password=wrong")));
            // Nothing listens on port 1, so the connection fails and is reported as a protocol
            // error.
            Assert.StartsWith("Protocol Error ", Run.Text(Sensor(NODE, "-sensorid=1", "-cache=" + cache, "-port=1")));
            // The reply to the volume request has a failed status, and its reason appears in
            // parentheses.
            Assert.Equal("API failed (Missing input: objectname)", Run.Text(Sensor(INSTANCES, "-act=volume")));
            // Without its two parameters the aggregate sensor lists both missing ones after a
            // lower-case error. The instances sensor, run below with no arguments at all, uses
            // Error and lists four.
            Assert.Equal("error Missing mandatory parameter (SensorID) (-sensorid=)\nMissing mandatory parameter (AggrUUID) (-aggruuid=)",
                Run.Text(Sensor(AGGREGATE)));
            Assert.Equal("Error Missing mandatory parameter (Host) (-host=)\nMissing mandatory parameter (User) (-user=)\n"
                + "Missing mandatory parameter (Password) (-password=)\nMissing mandatory parameter (Action) (-act=)",
                Run.Text(Run.Program(INSTANCES, null).Output));
        }

        [Fact]
        public void DebugFileGetsTheRepliesAndTheFinalXml()
        {
            string log = cache.TrimEnd('/') + ".log";
            // Both runs append to the same log file.
            Sensor(AGGREGATE, "-sensorid=1", "-aggruuid=2f1c7a9e-3b5d-4e6f-8a9b-0c1d2e3f4a51", "-debug=" + log);
            Sensor(NODE, "-sensorid=1", "-cache=" + cache, "-debug=" + log);

            string written = File.ReadAllText(log);
            Assert.Contains("<aggregate-name>aggr1</aggregate-name>", written);
            Assert.Contains("<name>user_read_blocks</name>", written);
            Assert.Contains("<name>total_processor_busy</name>", written);
            // Each run writes its final XML once, so the OK text appears twice.
            Assert.Equal(2, written.Split("<text>OK</text>").Length - 1);
        }
    }
}
