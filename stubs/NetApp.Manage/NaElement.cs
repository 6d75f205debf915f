// Stand-in for the storage vendor's client SDK (NetApp.Manage), which no registry serves: an
// element of the storage cluster's XML API, with just the members the storage sensors call.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace NetApp.Manage
{
    public class NaElement
    {
        private readonly string name;
        private string content;
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
        private readonly List<NaElement> children = new List<NaElement>();

        public NaElement(string name)
        {
            this.name = name;
        }

        public void AddChildElement(NaElement child)
        {
            children.Add(child);
        }

        public void AddNewChild(string name, string content)
        {
            NaElement child = new NaElement(name);
            child.SetContent(content);
            AddChildElement(child);
        }

        public void SetContent(string content)
        {
            this.content = content;
        }

        public string GetContent()
        {
            return content;
        }

        /// <summary>
        /// Null when the element has no attribute of that name.
        /// </summary>
        public string GetAttr(string name)
        {
            string value;
            return attributes.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// The first child of that name, or null.
        /// </summary>
        public NaElement GetChildByName(string name)
        {
            return children.FirstOrDefault(child => child.name == name);
        }

        public string GetChildContent(string name)
        {
            NaElement child = GetChildByName(name);
            return child == null ? null : child.GetContent();
        }

        /// <summary>
        /// The child's content as an integer; defaultValue when the child is absent or not a number.
        /// </summary>
        public int GetChildIntValue(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetChildContent(name), out value) ? value : defaultValue;
        }

        public List<NaElement> GetChildren()
        {
            return children;
        }

        /// <summary>
        /// One line per element, each child indented by a tab more than its parent.
        /// </summary>
        public string ToPrettyString(string indent)
        {
            StringBuilder sb = new StringBuilder(indent + "<" + name);
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                sb.Append(" " + new XAttribute(attribute.Key, attribute.Value));
            }
            sb.Append(">" + new XText(content ?? ""));
            if (children.Count > 0)
            {
                sb.Append("\n");
                foreach (NaElement child in children)
                {
                    sb.Append(child.ToPrettyString(indent + "\t"));
                }
                sb.Append(indent);
            }
            sb.Append("</" + name + ">\n");
            return sb.ToString();
        }

        internal XElement ToXElement(XNamespace ns)
        {
            return new XElement(ns + name, content, children.Select(child => child.ToXElement(ns)));
        }

        internal static NaElement FromXElement(XElement element)
        {
            NaElement result = new NaElement(element.Name.LocalName);
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                result.attributes[attribute.Name.LocalName] = attribute.Value;
            }
            if (!element.HasElements)
            {
                result.content = element.Value;
            }
            foreach (XElement child in element.Elements())
            {
                result.AddChildElement(FromXElement(child));
            }
            return result;
        }
    }
}
