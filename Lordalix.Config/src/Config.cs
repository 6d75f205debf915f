/*
 * Holds one shared set of ConfigItem entries and fills them from command-line arguments of the
 * form -name=value. parseArguments sends each argument to parseArgument, which finds the item
 * whose ParameterNameList holds the lowercased name and hands it the value through item.Parse. It
 * then runs each item's integrity check. Items must be filled before parsing, since an unmatched
 * name is an error. The indexer reads and writes item values by case-insensitive name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;

namespace Lordalix.Config
{
    public class Config
    {
        /// <summary>
        /// A parameter name starting with this prefix carries a Base64 value, which is decoded as
        /// UTF-8 before it is parsed.
        /// </summary>
        internal const string BASE64_PREFIX = "pae_";
        
        private static Config _instance;
        /// <summary>
        /// Created on first access; every caller then shares the same instance and its Items.
        /// </summary>
        public static Config Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new Config();
                return _instance;
            }
        }
        
        private Config()
        {
            Items = new Collection<ConfigItem>();
        }
        
        /// <summary>
        /// Names match case-insensitively. Get returns the first match and throws if none is found;
        /// set writes to every match and does nothing when none match.
        /// </summary>
        public object this[string name]
        {
            get
            {
                foreach (ConfigItem pItem in Items)
                {
                    if (pItem.Name.ToLower().Equals(name.ToLower()))
                    {
                        return pItem.Value;
                    }
                }
                throw new IndexOutOfRangeException(string.Format("Could not find any Entry for the Key {0}", name));
            }
            set
            {
                foreach (ConfigItem pItem in Items)
                {
                    if (pItem.Name.ToLower().Equals(name.ToLower()))
                    {
                        pItem.Value = value;
                    }
                }
            }
        }

        public ICollection<ConfigItem> Items { get; private set; }


        /// <summary>
        /// A ConfigException on one argument does not stop the rest. Its message is joined with " -
        /// " and the result becomes false, as it does when an item's Parse returns false.
        /// </summary>
        public bool parseArguments(string[] args, out string errorText)
        {
            errorText = String.Empty;
            bool result = true;
            string configErrorText;

            foreach (string argument in args)
            {
                try
                {
                    result &= parseArgument(argument);
                }
                catch (ConfigException cex)
                {
                    if (!String.IsNullOrEmpty(errorText))
                        errorText += " - ";
                    errorText += cex.Message;
                    result = false;
                }
            }

            result &= checkIntegrity(out configErrorText);
            errorText += configErrorText;
            return result;
        }

        private bool parseArgument(string arg)
        {
            // A minimal accepted form is "-a=b"; "-a=" is too short. For "-Port=80" the name is
            // "port" and the value is "80".
            if (arg.Length < 4 || arg[0] != '-' || arg.IndexOf('=') == -1)
            {
                throw new ConfigException(String.Format("Argument {0} is invalid.", arg));
            }
            string name = arg.Substring(1, arg.IndexOf('=') - 1).ToLower();
            if (name.Length == 0)
            {
                throw new ConfigException(String.Format("Argument {0} is invalid.", arg));
            }
            foreach (ConfigItem item in Items)
            {
                if (item.ParameterNameList.Contains(name))
                {
                    // The value is everything after the first '=', trimmed, so "-x=a=b" yields
                    // "a=b".
                    string value = arg.Substring(arg.IndexOf('=') + 1).Trim();

                    if (value.Length > 0)
                    {
                        // The prefix is tested on the lowercased name, so "-PAE_..." is decoded
                        // too.
                        if (name.StartsWith(BASE64_PREFIX))
                        {
                            try
                            {
                                value = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                            }
                            catch
                            {
                                throw new ConfigException(string.Format("Failed to decode parameter {0}={1}", name, value));
                            }
                        }

                        // The first item listing the name wins, and its Parse result is this
                        // argument's result.
                        return item.Parse(value);
                    }
                    else
                        throw new ConfigException(String.Format("Argument {0} does not specify a value.", arg));
                }
            }
            throw new ConfigException(String.Format("Unknown Parametername {0}", name));
        }

        private bool checkIntegrity(out string errorText)
        {
            bool result = true;
            errorText = String.Empty;

            // Every item is checked, even after a failure, so all messages are gathered.
            foreach (ConfigItem item in Items)
            {
                string internalErrorText;
                result &= item.checkIntegrity(out internalErrorText, false);
                errorText += internalErrorText;
            }

            return result;
        }
    }
}
