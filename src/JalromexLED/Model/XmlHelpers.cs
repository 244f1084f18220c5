using System.Globalization;
using System.Xml;

namespace JalromexLED.Model
{
    /// <summary>
    /// Writes preferences under an XML node; numbers use the invariant culture.
    /// </summary>
    public static class XmlHelpers
    {
        public static void setChildValue(XmlNode node, string name, int value)
        {
            setChildValue(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the text of the child element, which is created if absent.
        /// </summary>
        public static void setChildValue(XmlNode node, string name, string value)
        {
            XmlNode child = node[name] ?? createChild(node, name);
            child.InnerText = value;
        }

        public static XmlNode createChild(XmlNode node, string name)
        {
            XmlDocument document = node as XmlDocument ?? node.OwnerDocument;
            return node.AppendChild(document.CreateElement(name));
        }

        public static void setAttribute(XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }

        public static void setAttribute(XmlNode node, string name, int value)
        {
            setAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
