/*
 * Checks the exact XML text that Prtg.ToString and PrtgMeta.Print produce. The tests cover which
 * result fields are written and in what order, that numbers keep a decimal point under a
 * comma-decimal culture, and that an error flag replaces all other content with only the error and
 * text elements.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Lordalix.Xml;
using Xunit;

namespace Sensors.Tests
{
    public class XmlTests
    {
        [Fact]
        public void ResultsAreSortedByTimeAndWriteOnlyWhatIsSetInEnUsNumbers()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE, 2.5 would format as 2,5, so the expected output shows that the XML
            // keeps a decimal point.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Prtg prtg = new Prtg("OK");
            prtg.Results.Add(new Result("Later", 5) { Time = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc), VolumeSize = SizeType.MegaByte });
            prtg.Results.Add(new Result("Rate", 2.5) { Unit = UnitType.Percent, CustomUnit = "%", LimitMaxWarning = 80.5, LimitMode = true });
            prtg.Results.Add(new Result("Whole", 12) { FloatValue = 12 });
            prtg.Results.Add(new Result(3, 7) { Unit = UnitType.Count, Mode = ModeType.Difference, Warning = true });

            string xml = prtg.ToString();
            // The culture is restored before asserting, so a failed assert still leaves it as it
            // was.
            CultureInfo.CurrentCulture = culture;

            // Later is the only result with a Time, and it comes last; the other three keep the
            // order they were added in. Noon shows as the .5 fraction in 36526.5, and float 1
            // appears for 2.5 and where FloatValue is set.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<prtg>\n"
                + "  <result>\n    <channel>Rate</channel>\n    <unit>Percent</unit>\n    <limitmaxwarning>80.5</limitmaxwarning>\n"
                + "    <limitmode>1</limitmode>\n    <value>2.5</value>\n    <float>1</float>\n  </result>\n"
                + "  <result>\n    <channel>Whole</channel>\n    <value>12</value>\n    <float>1</float>\n  </result>\n"
                + "  <result>\n    <channelid>3</channelid>\n    <mode>Difference</mode>\n    <warning>1</warning>\n    <value>7</value>\n  </result>\n"
                + "  <result>\n    <channel>Later</channel>\n    <volumesize>MegaByte</volumesize>\n    <value>5</value>\n    <time>36526.5</time>\n  </result>\n"
                + "  <text>OK</text>\n</prtg>", xml);
        }

        [Fact]
        public void ErrorWritesOnlyTheFlagAndTheText()
        {
            Prtg prtg = new Prtg("Bad login", true);
            prtg.Results.Add(new Result("Files", 1));

            // The Files result is not written once the error flag is set.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<prtg>\n  <error>1</error>\n  <text>Bad login</text>\n</prtg>", prtg.ToString());
        }

        private static string Print(PrtgMeta meta)
        {
            MemoryStream stream = new MemoryStream();
            meta.Print(stream);
            // Drops a leading byte-order mark, if present, so the text matches the plain expected
            // strings.
            return Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF');
        }

        [Fact]
        public void MetaItemsAreListedOrReplacedByTheError()
        {
            PrtgMeta meta = new PrtgMeta();
            MetaItem item = new MetaItem();
            item.Properties["name"] = "aggr1";
            item.Properties["uuid"] = "u-1";
            meta.Items.Add(item);

            // The properties appear as child elements in the order they were set.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<prtg>\n  <item>\n    <name>aggr1</name>\n    <uuid>u-1</uuid>\n  </item>\n</prtg>", Print(meta));

            // With Error set, the same item is no longer listed.
            meta.Error = true;
            meta.Msg = "No access";
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<prtg>\n  <error>1</error>\n  <text>No access</text>\n</prtg>", Print(meta));
        }
    }
}
