using System.Xml;

namespace HarePoint.WorkflowManagement
{
    /// <summary>
    /// Attribute and child-text helpers for XML nodes and documents.
    /// </summary>
    public static class XmlNodeExtensions
    {
        /// <summary>
        /// Gets the value of an attribute of the node, or null when the node has no such attribute.
        /// </summary>
        public static string GetAttribute(this XmlNode node, string name)
        {
            var attribute = node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Sets the value of an attribute of the node (adding it when missing); a null value removes the attribute.
        /// </summary>
        public static void SetAttribute(this XmlNode node, string name, string value)
        {
            var attribute = node.Attributes[name];
            if (value == null)
            {
                if (attribute != null)
                {
                    node.Attributes.Remove(attribute);
                }

                return;
            }

            if (attribute == null)
            {
                attribute = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attribute);
            }

            attribute.Value = value;
        }

        /// <summary>
        /// Gets the value of an attribute of the node found by <paramref name="xpath"/>, or null when there is none.
        /// </summary>
        public static string GetAttribute(this XmlDocument document, string xpath, string name)
        {
            var node = document.SelectSingleNode(xpath);
            return node == null ? null : node.GetAttribute(name);
        }

        /// <summary>
        /// Sets the value of an attribute of the node found by <paramref name="xpath"/> (see <see cref="SetAttribute(XmlNode, string, string)"/>).
        /// </summary>
        public static void SetAttribute(this XmlDocument document, string xpath, string name, string value)
        {
            var node = document.SelectSingleNode(xpath);
            if (node != null)
            {
                node.SetAttribute(name, value);
            }
        }

        /// <summary>
        /// Gets the text of the child element found by <paramref name="xpath"/>, or null when there is none.
        /// </summary>
        public static string GetNodeText(this XmlNode node, string xpath)
        {
            var child = node.SelectSingleNode(xpath);
            return child == null ? null : child.InnerText;
        }

        /// <summary>
        /// Sets the text of the child element with the given name, adding the element when missing.
        /// </summary>
        public static void SetNodeText(this XmlNode node, string name, string text)
        {
            var child = node.SelectSingleNode(name);
            if (child == null)
            {
                child = node.OwnerDocument.CreateElement(name);
                node.AppendChild(child);
            }

            child.InnerText = text;
        }
    }
}
