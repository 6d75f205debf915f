using System.Globalization;

namespace Lordalix.Config
{
    /// <summary>
    /// Minimum and Maximum are inclusive bounds; null means no bound on that side.
    /// </summary>
    public class ConfigItemInteger : ConfigItem
    {
        public int? Minimum { get; set; }

        public int? Maximum { get; set; }

        public ConfigItemInteger(string name, string[] parameterNameList, string description, bool isMandatory)
            : base(name, parameterNameList, description, isMandatory)
        {
            Minimum = null;
            Maximum = null;
        }

        public ConfigItemInteger(string name, string parameterName, string description, bool isMandatory)
            : base(name, parameterName, description, isMandatory)
        {
            Minimum = null;
            Maximum = null;
        }

        public ConfigItemInteger(string name, string parameterName, string description, int defaultValue)
            : base(name, parameterName, description, defaultValue)
        {
            Minimum = null;
            Maximum = null;
        }

        /// <summary>
        /// Parsing uses en-US number format with NumberStyles.Any, so "1,000" yields 1000 and
        /// decimals or values beyond int range are rejected.
        /// </summary>
        internal override bool Parse(string value)
        {
            int result;
            // Try to Parse the Parameter
            if (!int.TryParse(value, System.Globalization.NumberStyles.Any, CultureInfo.GetCultureInfo("en-US").NumberFormat, out result))
                throw new ConfigException("Integer exspected for Parameter " + Name + ".");

            // check if the value is outside the bounds specified by the minimum and maximum value
            if (((Minimum != null && result < Minimum)) || (Maximum != null && result > Maximum))
            {
                // Value is outside the bounds, so produce error message
                throw new ConfigException("Value for Parameter " + Name + " is too high. "
                    + "The value must be between " + Minimum + " and " + Maximum);
            }

            // Value is assigned only after the range check, so a rejected number leaves the
            // earlier value; the message says "too high" even when below Minimum.
            Value = result;
            return true;
        }
    }
}
