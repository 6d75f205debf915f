/*
 * Provides generic parsing of strings through reflection, opening or creating a per-sensor XML
 * counter file, and appending timestamped entries to a debug log; SensorSetting.GetCounter relies
 * on Convert for typed reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
namespace NetAppUtils
{
    public static class Utils
    {
        /// <summary>
        /// A convenience overload that converts a string through the static Parse(string) method of T,
        /// e. g.: int i = Convert<int>("106");
        /// </summary>
        public static T Convert<T>(string value)
        {
            return Convert<T>(value, "[undefined]");
        }

        /// <summary>
        /// a fieldName can be included for easier debugging
        /// </summary>
        public static T Convert<T>(string value, string fieldName)
        {
            try
            {
                // Looks up a public static Parse(string) on T, so Convert<int>("106") calls
                // int.Parse and returns 106; if T has none, parseMI is null and Invoke throws into
                // the catch.
                MethodInfo parseMI = typeof(T).GetMethod("Parse", new[] { typeof(string) });
                return (T)parseMI.Invoke(null, new object[] { value });
            }
            catch (Exception ex)
            {
                // Any failure, missing Parse or bad text, becomes one Exception naming the value,
                // field and type; the original exception is not attached.
                throw new Exception(string.Format("CONVERSION FAILED - failed to convert value \"{0}\" of field \"{1}\" to \"{2}\".",
                value,
                fieldName,
                typeof(T).Name));
            }
        }


        public static SensorSetting findCounterHistory(string path, string fileName)
        {
            try
            {
                // A missing file, even in an existing directory, throws only to reach the catch,
                // which makes the directory if needed and writes an empty Counters file.
                if (Directory.Exists(path) && File.Exists(path + fileName + ".xml"))
                {
                    return new SensorSetting(path, fileName);
                }
                throw new Exception("Cache directory does not exist");
            }
            catch (Exception ex)
            {
                Directory.CreateDirectory(path);

                SensorSetting setting = new SensorSetting(path, fileName);
                setting.CreateFile();
                return setting;
            }
        }

        public static void WriteDebug(string path,string text)
        {
            try
            {
                // Each entry is a timestamp line, a separator, the text as given and a closing
                // separator, so text should end in a newline.
                if (File.Exists(path))
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Date {0} \n", DateTime.Now.ToString());
                    s.AppendFormat("=========================================== \n");
                    s.Append(text);
                    s.AppendFormat("=========================================== \n");
                    File.AppendAllText(path, s.ToString());
                }
                else
                {
                    StringBuilder s = new StringBuilder();
                    s.AppendFormat("Date {0} \n", DateTime.Now.ToString());
                    s.AppendFormat("=========================================== \n");
                    s.Append(text);
                    s.AppendFormat("=========================================== \n");
                    File.WriteAllText(path, s.ToString());
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not create log-file.", ex);
            }
        }
    }
}
