/*
 * Exercises the process-wide Config, whose items the constructor clears and registers again before
 * each test: a mandatory string, a bounded integer with a default, an optional string reachable
 * under two parameter names and an optional enum. Each test feeds parseArguments an argument
 * array, then checks its result, the error text it builds and the values read back by item name.
 */
using System.Linq;
using Lordalix.Config;
using Xunit;

namespace Sensors.Tests
{
    /// <summary>
    /// Config is one instance per process, so its tests stay in this class, which runs them one by one.
    /// </summary>
    public class ConfigTests
    {
        private enum Level { Info, Error }

        private readonly Config config = Config.Instance;

        public ConfigTests()
        {
            config.Items.Clear();
            config.Items.Add(new ConfigItem("Host", "host", "The host address", true));
            config.Items.Add(new ConfigItemInteger("Port", "port", "The port", 443) { Minimum = 1, Maximum = 65535 });
            config.Items.Add(new ConfigItem("User", new[] { "user", "pae_user" }, "The user", false));
            config.Items.Add(new ConfigItemEnum<Level>("Level", "level", "The level", false));
        }

        [Fact]
        public void ValuesAreFoundByParameterNameAndReadByItemNameInAnyCase()
        {
            // Parameter names match regardless of case, and the comma in 65,535 is accepted, so
            // the value reads back as 65535.
            Assert.True(config.parseArguments(new[] { "-HOST=filer01", "-port=65,535", "-level=Error" }, out string error));

            Assert.Equal("", error);
            Assert.Equal("filer01", config["host"]);
            Assert.Equal(65535, config["PORT"]);
            // The enum item keeps the parsed member in enumValue; Level is the last item
            // registered.
            Assert.Equal(Level.Error, ((ConfigItemEnum<Level>)config.Items.Last()).enumValue);
            // User is optional and was not passed, so reading it gives null.
            Assert.Null(config["User"]);
        }

        [Fact]
        public void MissingMandatoryParameterIsNamed()
        {
            // With no arguments only Host is reported, so none of the other three items is
            // mandatory here.
            Assert.False(config.parseArguments(new string[0], out string error));

            Assert.Equal("Missing mandatory parameter (Host) (-host=)\r\n", error);
        }

        [Fact]
        public void EveryBadArgumentAddsItsMessage()
        {
            Assert.False(config.parseArguments(new[] { "-host=filer01", "-x", "-colour=red", "-user= ", "-level=error" }, out string error));

            // Each fault adds its own message, joined by " - " in argument order: a dash argument
            // without "=", a name no item has, a value of a single space, and an enum value whose
            // case differs from the member's (error against Error).
            Assert.Equal("Argument -x is invalid. - Unknown Parametername colour - Argument -user=  does not specify a value."
                + " - The value for Parameter Level is invalid. Valid values are: Info | Error", error);
        }

        [Fact]
        public void IntegersOutsideTheirBoundsOrWithFractionsAreRefused()
        {
            Assert.False(config.parseArguments(new[] { "-host=h", "-port=0" }, out string low));
            Assert.Equal("Value for Parameter Port is too high. The value must be between 1 and 65535", low);

            // A second parse on the same instance reports only its own fault, not the first call's
            // message.
            Assert.False(config.parseArguments(new[] { "-host=h", "-port=4.5" }, out string fraction));
            Assert.Equal("Integer exspected for Parameter Port.", fraction);
        }

        [Fact]
        public void PaeParameterValuesAreDecodedFromBase64()
        {
            // A name prefixed pae_ is an alias of User whose value arrives Base64-encoded and is
            // stored decoded.
            Assert.True(config.parseArguments(new[] { "-host=h", "-pae_user=bW9uaXRvcg==" }, out _));
            Assert.Equal("monitor", config["User"]);

            // A value that is not valid Base64 fails the parse, and the message repeats the
            // argument as given.
            Assert.False(config.parseArguments(new[] { "-host=h", "-pae_user=!!" }, out string error));
            Assert.Equal("Failed to decode parameter pae_user=!!", error);
        }
    }
}
