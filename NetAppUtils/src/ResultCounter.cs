/*
 * Holds a name paired with a result string, both exposed as read-write properties; the
 * parameterless constructor starts both as empty strings rather than null.
 */
namespace NetAppUtils
{
    public class ResultCounter
    {
        string result;
        string name;

        public ResultCounter()
        {
            this.result = "";
            this.name = "";
        }

        public ResultCounter(string name, string result)
        {
            this.result = result;
            this.name = name;
        }

        public string Result
        {
            get { return result; }
            set { result = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
