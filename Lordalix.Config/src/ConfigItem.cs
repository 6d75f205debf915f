using System;
using System.Collections.Generic;

namespace Lordalix.Config
{
    public class ConfigItem
    {
        #region Properties

        public virtual string Name { get; protected set; }               // Printable name of the parameter

        public virtual List<string> ParameterNameList { get; protected set; }      // Name or Alias for configuration parameter (Example: nopoller)

        public virtual string Description { get; protected set; }        // Printable description of this parameter    

        public virtual bool IsMandatory { get; protected set; }          // True if this parameter is mandatory
        
        public virtual object Value { get; set; }                        // The actual converted value of this parameter (Example: typeof(ConfigItemLoglevel) => ConfigItemLoglevel.LogLevels.None)
                                                                         // Because Value is a class-variable, its value is inherited by derived classes 

        public virtual string ActualParameterName { get; set; }          // This member is set via Parse() and stores the name of the actually used parameter (Example: User uses "-nopoll", ParameterNameList[1] is "nopoll")
                                                                         // ActualParameterName is used to identify the right parameter from ParameterNameList (BUG #30589)

        public virtual IList<ConfigItem> Dependencies { get; protected set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Parameter names are stored lower-cased, so lookups against ParameterNameList must
        /// lower-case the user's input too.
        /// </summary>
        public ConfigItem(string name, string parameterName, string description, bool isMandatory)
        {
            Name = name;
            ParameterNameList = new List<string>();
            ParameterNameList.Add(parameterName.ToLower());
            Description = description;
            IsMandatory = isMandatory;
            Dependencies = new List<ConfigItem>();
        }

        /// <summary>
        /// Every alias is lower-cased; an empty sequence leaves ParameterNameList empty.
        /// </summary>
        public ConfigItem(string name, IEnumerable<string> parameterNameList, string description, bool isMandatory)
        {
            Name = name;
            ParameterNameList = new List<string>();
            foreach (string s in parameterNameList)
            {
                ParameterNameList.Add(s.ToLower());
            }
            Description = description;
            IsMandatory = isMandatory;
            Dependencies = new List<ConfigItem>();
        }

        /// <summary>
        /// A default value makes the parameter optional, so checkIntegrity passes without user
        /// input unless forced.
        /// </summary>
        public ConfigItem(string name, string parameterName, string description, object defaultValue)
            : this(name, parameterName, description, false)
        {
            Value = defaultValue;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Method for the conversion of a string value to the value that is required by the actual parameter
        /// </summary>
        /// <param name="Argument">Value of the parameter as given by the user (Example: -nopoll:Error)</param>
        /// <returns>True on success; False on failure</returns>
        internal virtual bool Parse(string Argument)
        {
            // Null or empty text is rejected without touching Value, so a default value survives.
            if (string.IsNullOrEmpty(Argument))
                return false;

            Value = Argument;

            return true;
        }

        /// <summary>
        /// Dependencies are checked only once this item has a value, and each one is checked with
        /// force set, so it must have a value even if not mandatory.
        /// </summary>
        public virtual bool checkIntegrity(out string errorText, bool force = false)
        {
            errorText = string.Empty;

            bool check = true;
            if (IsMandatory || force)       // force or IsMandatory? then we have to check if value exist
            {
                if (Value == null)
                {
                    check = false;
                    // Lists all aliases, for example "Missing mandatory parameter (Log level)
                    // (-loglevel|ll=)".
                    errorText += string.Format("Missing mandatory parameter ({0}) (-{1}=)\r\n", Name, string.Join("|", ParameterNameList.ToArray()));
                }
            }

            if (Value != null)
            {
                foreach (ConfigItem Item in Dependencies)
                {
                    string errorTextchild;
                    if (!Item.checkIntegrity(out errorTextchild, true))
                    {
                        check = false;
                        // The child's own message is appended after this header, so nested
                        // dependencies produce stacked messages.
                        errorText += string.Format("Missing dependancies for {0}:\r\n{1}", Name, errorTextchild);
                    }
                }
            }

            return check;
        }

        #endregion Methods
    }  // class ConfigItem
}
