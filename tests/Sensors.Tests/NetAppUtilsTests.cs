/*
 * Checks three helpers of NetAppUtils.Utils in a random folder under the temp path. Convert parses
 * text to a type or throws naming the value, field and type. findCounterHistory opens or creates a
 * named counter store on disk. WriteDebug appends framed entries to a log file.
 */
using System;
using System.IO;
using NetAppUtils;
using Xunit;

namespace Sensors.Tests
{
    public class NetAppUtilsTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";

        [Fact]
        public void ConvertNamesTheValueTheFieldAndTheTypeItFailedOn()
        {
            Assert.Equal(42UL, Utils.Convert<ulong>("42"));

            Exception failure = Assert.Throws<Exception>(() => Utils.Convert<int>("4x", "files used"));
            Assert.Equal("CONVERSION FAILED - failed to convert value \"4x\" of field \"files used\" to \"Int32\".", failure.Message);
        }

        [Fact]
        public void CounterHistoryIsCreatedOnceAndKeepsItsCounters()
        {
            // The first lookup creates an empty store. A second lookup with the same name reads
            // back the added counters and the later SetCounter of busy, each converted to the type
            // asked for.
            SensorSetting created = Utils.findCounterHistory(folder, "Cache of Sensor 1");
            Assert.False(created.CounterExists("busy"));
            created.AddCounter("busy", "10");
            created.AddCounter("elapsed", "20");
            created.SetCounter("busy", "15");

            SensorSetting found = Utils.findCounterHistory(folder, "Cache of Sensor 1");
            Assert.True(found.CounterExists("elapsed"));
            Assert.Equal(15L, found.GetCounter<long>("busy"));
            Assert.Equal(20.0, found.GetCounter<double>("elapsed"));
            // Another name gets its own store without these counters.
            Assert.False(Utils.findCounterHistory(folder, "Cache of Sensor 2").CounterExists("busy"));
        }

        [Fact]
        public void WriteDebugAppendsFramedEntries()
        {
            string log = folder.TrimEnd('/') + ".log";
            Utils.WriteDebug(log, "first\n");
            Utils.WriteDebug(log, "second\n");

            string[] lines = File.ReadAllLines(log);
            // Two entries give eight lines, four per entry. The text sits on the third line of
            // each entry, and the second entry opens with its Date line.
            Assert.Equal(8, lines.Length);
            Assert.StartsWith("Date ", lines[4]);
            Assert.Equal(new[] { "first", "second" }, new[] { lines[2], lines[6] });

            // A log path inside a folder that does not exist makes WriteDebug throw instead of
            // creating the folder.
            Exception failure = Assert.Throws<Exception>(() => Utils.WriteDebug(folder + "missing/x.log", "text\n"));
            Assert.Equal("Could not create log-file.", failure.Message);
        }
    }
}
