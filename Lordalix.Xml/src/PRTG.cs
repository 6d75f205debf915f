using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Lordalix.Xml {
    /// <summary>
    /// A metadata entry written as an item element with one child element per property.
    /// </summary>
    public class MetaItem {
        public IDictionary<string, string> Properties { get; private set; }

        public MetaItem() {
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Each key becomes an element name, so keys must be valid XML names or the writer throws.
        /// Items are written in the dictionary's enumeration order.
        /// </summary>
        public void Print(XmlWriter xw) {
            xw.WriteStartElement("item");
            foreach (var p in Properties) {
                xw.WriteStartElement(p.Key);
                xw.WriteString(p.Value);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
        }
    }

    /// <summary>
    /// Top-level sensor response that holds the channel results and a message text.
    /// </summary>
    public class Prtg {
        public string Text { get; set; }

        public bool Error { get; set; }

        public List<Result> Results { get; protected set; }

        public Prtg(string text) {
            this.Text = text;
            this.Error = false;
            this.Results = new List<Result>();
        }

        public Prtg(string text, bool error) {
            this.Text = text;
            this.Error = error;
            this.Results = new List<Result>();
        }

        public void Print(Stream outStream = null) {
            if (outStream == null) {
                // With no stream given, output goes to standard output and the console encoding is
                // set to UTF-8 to match the XML declaration.
                outStream = Console.OpenStandardOutput();
                Console.OutputEncoding = Encoding.UTF8;
            }

            // This writer is not disposed, so a caller's stream stays open; Flush is what pushes
            // the buffered XML into it.
            XmlWriter xw = new XmlTextWriter(outStream, Encoding.UTF8) {
                Formatting = Formatting.Indented,
                Indentation = 2,
                IndentChar = ' '
            };

            xw.WriteStartDocument();
            xw.WriteStartElement("prtg");

            // In error mode no results are written, only the error flag and the text, so the text
            // should carry the error message.
            if (this.Error) { // Error
                xw.WriteStartElement("error");
                xw.WriteString("1");
                xw.WriteEndElement();
            } else { // Sensor successfull
                // Results are sorted by Time; results without a time come first, and the sort
                // keeps the order in which they were added.
                foreach (Result r in this.Results.OrderBy((x) => x.Time)) {
                    r.Print(xw);
                }
            }
            // The text element is written in both modes, after the results.
            xw.WriteStartElement("text");
            xw.WriteString(this.Text);
            xw.WriteEndElement();

            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
        }

        public override string ToString() {
            // The XML is built in memory and read back from the start, so the string includes the
            // UTF-8 declaration exactly as it would be written to a stream.
            MemoryStream ms = new MemoryStream();
            this.Print(ms);
            // Rewinding is needed because Print leaves the position at the end of the written
            // data.
            ms.Position = 0;
            return new StreamReader(ms).ReadToEnd();
        }
    }

    /// <summary>
    /// Top-level response for a list of metadata items, or an error message instead of the list.
    /// </summary>
    public class PrtgMeta {
        public IList<MetaItem> Items { get; private set; }

        public bool Error { get; set; }
        public string Msg { get; set; }

        public PrtgMeta() {
            this.Items = new List<MetaItem>();
            this.Error = false;
            this.Msg = string.Empty;
        }

        /// <summary>
        /// Metadata output follows the same pattern as Prtg.Print, but it writes its text only when
        /// in error mode.
        /// </summary>
        public void Print(Stream outStream = null) {
            if (outStream == null) {
                outStream = Console.OpenStandardOutput();
                Console.OutputEncoding = Encoding.UTF8;
            }

            // Unlike Prtg.Print, this writer is disposed, which also closes the stream it writes
            // to, including standard output or a caller's stream.
            using (XmlWriter xw = new XmlTextWriter(outStream, Encoding.UTF8) {
                    Formatting = Formatting.Indented,
                    Indentation = 2,
                    IndentChar = ' '
                }) {
                xw.WriteStartDocument();
                xw.WriteStartElement("prtg");

                // An error replaces the whole item list with an error flag and the message.
                if (this.Error) {
                    xw.WriteStartElement("error");
                    xw.WriteString("1");
                    xw.WriteEndElement();

                    xw.WriteStartElement("text");
                    xw.WriteString(this.Msg);
                    xw.WriteEndElement();
                } else {
                    foreach (var item in Items) {
                        item.Print(xw);
                    }
                }

                xw.WriteEndDocument();
                xw.Flush();
            }
        }
    }

    /// <summary>
    /// One channel result of a sensor response. Unset options are left out of the output.
    /// </summary>
    public class Result {

        private long? _intValue = null;
        private double? _floatValue = null;

        public string Channel { get; protected set; }

        public int? ChannelId { get; protected set; }

        public DateTime? Time { get; set; }

        public long? IntValue {
            get { return _intValue; }
            set {
                // Setting a non-null integer clears the float value, so the last value assigned
                // decides which form is printed. Setting null clears only this one.
                _intValue = value;

                if (value != null) _floatValue = null;

            }
        }

        public double? FloatValue {
            get { return _floatValue; }
            set {
                _floatValue = value;

                if (value != null) _intValue = null;
            }
        }

        public UnitType Unit { get; set; }

        public string CustomUnit { get; set; }

        public string ValueLookup { get; set; }

        public SizeType SpeedSize { get; set; }

        public SizeType VolumeSize { get; set; }

        public SpeedTimeType SpeedTime { get; set; }

        public ModeType Mode { get; set; }

        public DecimalModeType DecimalMode { get; set; }

        /// <summary>
        /// Highlights the sensor in the list view in PRTG with a warning sign.
        /// The sensor will also show a warning in the device hierarchy.
        /// For example, this can be used for sensor channels that are in standby mode,
        /// but the sensor is not completely down.
        /// </summary>
        public bool Warning { get; set; }

        /// <summary>
        /// Lets you add up to 5 channels to the main graph of a sensor.
        /// This is useful to compare similar data from different sensors and channels in one chart.
        /// Attention: This feature can only be used for sensors created by your application.
        /// It cannot change the chart of existing PRTG sensors.
        /// </summary>
        public bool ShowChart { get; set; }

        /// <summary>
        /// Defines whether the channel should be part of the main table view of the sensor in PRTG,
        /// which usually shows the most recent values of a sensor’s channels displayed.
        /// Please decide wisely which channel you add to this table,
        /// as it can get difficult to read on a mobile device if it displays too many channels.
        /// A typical example would be a custom-made bandwidth sensor.
        /// Attention: This feature can only be used for sensors created by your application.
        /// It cannot change the table of existing PRTG sensors.
        /// </summary>
        public bool ShowTable { get; set; }

        /// <summary>
        /// Maximum error limit to trigger a sensor Down status in PRTG, that is, leaving uptime.
        /// </summary>
        public double? LimitMaxError { get; set; }

        /// <summary>
        /// Maximum warning limit to trigger a sensor Warning status in PRTG.
        /// </summary>
        public double? LimitMaxWarning { get; set; }

        /// <summary>
        /// Minimum error limit to trigger a sensor Down status in PRTG, that is, leaving uptime.
        /// </summary>
        public double? LimitMinError { get; set; }

        /// <summary>
        /// Minimum warning limit to trigger a sensor Warning status in PRTG.
        /// </summary>
        public double? LimitMinWarning { get; set; }

        public string LimitErrorMsg { get; set; }

        public string LimitWarningMsg { get; set; }

        /// <summary>
        /// Enable this limit to use the corresponding minimum and/or maximum limits.
        /// </summary>
        public bool LimitMode { get; set; }

        /// <summary>
        /// Every result carries either a channel name or a channel id, since only the constructors
        /// taking one of them are public.
        /// </summary>
        private Result() {
            this.Channel = null;
            this.ChannelId = null;
            this.Time = null;
            this.IntValue = null;
            this.FloatValue = null;
            this.Unit = UnitType.Undefined;
            this.CustomUnit = null;
            this.SpeedSize = SizeType.Undefined;
            this.VolumeSize = SizeType.Undefined;
            this.SpeedTime = SpeedTimeType.Undefined;
            this.Mode = ModeType.Undefined;
            this.DecimalMode = DecimalModeType.Undefined;
            this.Warning = false;
            this.ShowChart = false;
            this.ShowTable = false;
            this.LimitMaxError = null;
            this.LimitMaxWarning = null;
            this.LimitMinError = null;
            this.LimitMinWarning = null;
            this.LimitErrorMsg = null;
            this.LimitWarningMsg = null;
            this.LimitMode = false;
        }

        private Result(string channel)
            : this() {
            this.Channel = channel;
        }

        private Result(int channelId)
            : this() {
            this.ChannelId = channelId;
        }

        public Result(string channel, long value)
            : this(channel) {
            this.IntValue = value;
        }

        /// <summary>
        /// Int and float overloads widen to long and double so that a literal argument picks a
        /// constructor without ambiguity.
        /// </summary>
        public Result(string channel, int value)
            : this(channel, (long)value) {
        }

        public Result(string channel, double value)
            : this(channel) {
            this.FloatValue = value;
        }

        public Result(string channel, float value)
            : this(channel, (double)value) {
        }

        public Result(int channelId, long value)
            : this(channelId) {
            this.IntValue = value;
        }

        public Result(int channelId, int value)
            : this(channelId, (long)value) {
        }

        public Result(int channelId, double value)
            : this(channelId) {
            this.FloatValue = value;
        }

        public Result(int channelId, float value)
            : this(channelId, (double)value) {
        }

        private void Validate() {
        }

        public void Print(XmlWriter xw) {

            // All limits, the float value and the time go through this culture so the decimal
            // separator never depends on the machine's regional settings.
            IFormatProvider format = new CultureInfo("en-US");

            Validate();

            xw.WriteStartElement("result");

            if (this.Channel != null) {
                xw.WriteStartElement("channel");
                xw.WriteString(this.Channel);
                xw.WriteEndElement();

                // Enum members are written by name, so renaming a member changes the text the
                // server receives; Undefined means the element is left out.
                if (this.Unit != UnitType.Undefined) {
                    xw.WriteStartElement("unit");
                    xw.WriteString(this.Unit.ToString());
                    xw.WriteEndElement();
                }

                // The custom unit and value lookup are written only together with the Custom unit,
                // so setting them with any other unit has no effect on the output.
                if (!string.IsNullOrEmpty(this.CustomUnit) && this.Unit == UnitType.Custom) {
                    xw.WriteStartElement("customunit");
                    xw.WriteString(this.CustomUnit);
                    xw.WriteEndElement();
                }

                if (!string.IsNullOrEmpty(this.ValueLookup) && this.Unit == UnitType.Custom) {
                    xw.WriteStartElement("valuelookup");
                    xw.WriteString(this.ValueLookup);
                    xw.WriteEndElement();
                }

                if (this.SpeedSize != SizeType.Undefined) {
                    xw.WriteStartElement("speedsize");
                    xw.WriteString(this.SpeedSize.ToString());
                    xw.WriteEndElement();
                }

                if (this.VolumeSize != SizeType.Undefined) {
                    xw.WriteStartElement("volumesize");
                    xw.WriteString(this.VolumeSize.ToString());
                    xw.WriteEndElement();
                }

                if (this.SpeedTime != SpeedTimeType.Undefined) {
                    xw.WriteStartElement("speedtime");
                    xw.WriteString(this.SpeedTime.ToString());
                    xw.WriteEndElement();
                }

                if (this.DecimalMode != DecimalModeType.Undefined) {
                    xw.WriteStartElement("decimalmode");
                    xw.WriteString(this.DecimalMode.ToString());
                    xw.WriteEndElement();
                }

                if (this.ShowChart) {
                    xw.WriteStartElement("showchart");
                    xw.WriteString("1");
                    xw.WriteEndElement();
                }

                if (this.ShowTable) {
                    xw.WriteStartElement("showtable");
                    xw.WriteString("1");
                    xw.WriteEndElement();
                }

                if (this.LimitMaxError.HasValue) {
                    xw.WriteStartElement("limitmaxerror");
                    xw.WriteString(this.LimitMaxError.Value.ToString(format));
                    xw.WriteEndElement();
                }

                if (this.LimitMaxWarning.HasValue) {
                    xw.WriteStartElement("limitmaxwarning");
                    xw.WriteString(this.LimitMaxWarning.Value.ToString(format));
                    xw.WriteEndElement();
                }

                if (this.LimitMinError.HasValue) {
                    xw.WriteStartElement("limitminerror");
                    xw.WriteString(this.LimitMinError.Value.ToString(format));
                    xw.WriteEndElement();
                }

                if (this.LimitMinWarning.HasValue) {
                    xw.WriteStartElement("limitminwarning");
                    xw.WriteString(this.LimitMinWarning.Value.ToString(format));
                    xw.WriteEndElement();
                }
                if (this.LimitErrorMsg != null) {
                    xw.WriteStartElement("limiterrormsg");
                    xw.WriteString(this.LimitErrorMsg);
                    xw.WriteEndElement();
                }
                if (this.LimitWarningMsg != null) {
                    xw.WriteStartElement("limitwarningmsg");
                    xw.WriteString(this.LimitWarningMsg);
                    xw.WriteEndElement();
                }
                if (this.LimitMode) {
                    xw.WriteStartElement("limitmode");
                    xw.WriteString("1");
                    xw.WriteEndElement();
                }
                
            } else if (this.ChannelId != null) {
                xw.WriteStartElement("channelid");
                xw.WriteString(this.ChannelId.ToString());
                xw.WriteEndElement();
            }

            // Mode and the warning flag are written for both channel-name and channel-id results.
            if (this.Mode != ModeType.Undefined) {
                xw.WriteStartElement("mode");
                xw.WriteString(this.Mode.ToString());
                xw.WriteEndElement();
            }

            if (this.Warning) {
                xw.WriteStartElement("warning");
                xw.WriteString("1");
                xw.WriteEndElement();
            }

            xw.WriteStartElement("value");
            // At most one of IntValue and FloatValue is non-null, because each setter clears the
            // other; the integer form wins when present, and with neither the value stays empty.
            // Floats use the en-US culture so a value like 3.5 is written with a dot in every
            // locale.
            xw.WriteString(this.IntValue != null ? this.IntValue.ToString() : this.FloatValue?.ToString(format));
            xw.WriteEndElement();

            if (this.Time != null) {
                xw.WriteStartElement("time");
                // The time is converted to UTC and then written as an OLE Automation date, a day
                // count with the time of day as the fraction, so noon on the first day of 2000 UTC
                // is written as 36526.5.
                xw.WriteString(this.Time.Value.ToUniversalTime().ToOADate().ToString(format));
                xw.WriteEndElement();
            }

            // The float flag is written only for floating values, so a value like 12.0 set through
            // FloatValue is still marked as a fractional number rather than an integer.
            if (this.FloatValue != null) {
                xw.WriteStartElement("float");
                xw.WriteString("1");
                xw.WriteEndElement();
            }

            xw.WriteEndElement();
        }
    }

    public enum DecimalModeType {
        Undefined,
        Auto,
        All
    }

    public enum ModeType {
        Undefined,
        Absolute,
        Difference
    }

    public enum SizeType {
        Undefined,
        One,
        Kilo,
        Mega,
        Giga,
        Tera,
        Byte,
        KiloByte,
        MegaByte,
        GigaByte,
        TeraByte,
        Bit,
        KiloBit,
        MegaBit,
        GigaBit,
        TeraBit
    }

    public enum SpeedTimeType {
        Undefined,
        Second,
        Minute,
        Hour,
        Day
    }

    public enum UnitType {
        Undefined,
        BytesBandwidth,
        BytesMemory,
        BytesDisk,
        Temperature,
        Percent,
        TimeResponse,
        TimeSeconds,
        Custom,
        Count,
        CPU,
        BytesFile,
        SpeedDisk,
        SpeedNet,
        TimeHours
    }
}
