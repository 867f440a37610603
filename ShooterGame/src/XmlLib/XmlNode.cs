using System.IO;
using System.Text;

namespace XmlLib
{
    /// <summary>
    /// An element of a loaded XML document (or the document itself), walked element by element.
    /// </summary>
    public class XmlNode
    {
        private readonly System.Xml.XmlNode node;

        private XmlNode(System.Xml.XmlNode node)
        {
            this.node = node;
        }

        /// <summary>
        /// Reads a whole document; its root element is found with GetNodeByName.
        /// </summary>
        public static XmlNode Load(Stream stream)
        {
            var document = new System.Xml.XmlDocument();
            document.Load(stream);
            return new XmlNode(document);
        }

        public string Name
        {
            get { return node.Name; }
        }

        public XmlNode FirstChild
        {
            get { return Element(node.FirstChild); }
        }

        public XmlNode NextSibling
        {
            get { return Element(node.NextSibling); }
        }

        /// <summary>
        /// The text of this element itself, without that of its child elements.
        /// </summary>
        public string GetNodeText()
        {
            var text = new StringBuilder();
            for (var child = node.FirstChild; child != null; child = child.NextSibling)
                if (child is System.Xml.XmlCharacterData && !(child is System.Xml.XmlComment))
                    text.Append(child.Value);
            return text.ToString().Trim();
        }

        /// <summary>
        /// The first child element with that name, or null.
        /// </summary>
        public XmlNode GetNodeByName(string name)
        {
            for (var child = FirstChild; child != null; child = child.NextSibling)
                if (child.Name == name)
                    return child;
            return null;
        }

        private static XmlNode Element(System.Xml.XmlNode node)
        {
            while (node != null && !(node is System.Xml.XmlElement))
                node = node.NextSibling;
            return node != null ? new XmlNode(node) : null;
        }
    }
}
