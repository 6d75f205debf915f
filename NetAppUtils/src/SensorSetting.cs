/*
 * Stores string counters in an XML file as Counter elements under a Counters root, each holding
 * one attribute named by its key. Every operation reloads the file into the shared XmlDocument
 * first, so the file holds the state and writes are saved straight back. CreateFile must make the
 * file before other calls can load it.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace NetAppUtils
{
    public class SensorSetting
    {
        string fileName;
        string path;
        XmlDocument localFile;

        /// <summary>
        /// path is joined to name with no separator, so it must end in one: "cache/" and "cpu" give
        /// "cache/cpu.xml". A null XmlResolver stops loads from fetching external resources.
        /// </summary>
        public SensorSetting(string path,string name)
        {
            localFile = new XmlDocument();
            localFile.XmlResolver = null;
            this.fileName = name;
            this.path = path + name + ".xml";
        }

        /// <summary>
        /// Duplicate keys are not checked: a repeated key adds a second element, which SetCounter
        /// also updates. On an empty root LastChild is null, and InsertAfter then puts the element
        /// first.
        /// </summary>
        public void AddCounter(string key, string value)
        {
            this.localFile.Load(this.path);
            XmlElement counter = this.localFile.CreateElement("Counter");
            XmlAttribute attribute = this.localFile.CreateAttribute(key);
            attribute.Value = value;
            counter.Attributes.Append(attribute);
            this.localFile.DocumentElement.InsertAfter(counter, this.localFile.DocumentElement.LastChild);
            this.localFile.Save(this.path);
        }

        public void SetCounter(string key, string value)
        {
            this.localFile.Load(this.path);
            foreach (XmlNode counter in this.localFile.DocumentElement.ChildNodes)
            {
                XmlElement f = (XmlElement)counter;
                if (f.HasAttribute(key))
                    f.SetAttribute(key, value); 
            }
            this.localFile.Save(this.path);
        }
        public T GetCounter<T>(string key)
        {
            this.localFile.Load(this.path);
            XmlElement targetNode = null;
            foreach (XmlNode counter in this.localFile.DocumentElement.ChildNodes)
            {
                targetNode = (XmlElement)counter;
                // If no element matches, targetNode ends at the last child. GetAttribute then
                // returns an empty string, so Convert fails for types like int. With no children
                // at all, targetNode is null and Convert fails on the null value.
                if (targetNode.HasAttribute(key)) { break; }
            }

            return Utils.Convert<T>(targetNode?.GetAttribute(key),"convert " + key);
        }
        /// <summary>
        /// Meant for a fresh instance: after a Load the document already has a root, and appending
        /// another throws.
        /// </summary>
        public void CreateFile()
        {
            XmlNode node = this.localFile.CreateXmlDeclaration("1.0", "UTF-8", null);
            this.localFile.AppendChild(node);

            XmlElement root = this.localFile.CreateElement("Counters");
            this.localFile.AppendChild(root);

            this.localFile.Save(this.path);
        }
        public bool CounterExists(string key)
        {
            this.localFile.Load(this.path);

            foreach (XmlNode counter in this.localFile.DocumentElement.ChildNodes)
            {
                XmlElement f = (XmlElement)counter;
                if (f.HasAttribute(key))
                    return true;
            }
            return false;
        }
    }
}
