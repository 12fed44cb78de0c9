using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Creates elements in one XML namespace (with its prefix) inside a document.
    /// </summary>
    public class XmlElementUtility
    {
        private string m_prefix;
        private string m_namespaceUri;

        public XmlElementUtility(string prefix, string namespaceUri)
        {
            m_prefix = prefix;
            m_namespaceUri = namespaceUri;
        }

        /// <summary>
        /// True when no namespace is set.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(m_namespaceUri);
        }

        /// <summary>
        /// Finds or creates the chain of elements named by pathParts, the first being the document
        /// element, and returns the last; null when the document already has another root.
        /// </summary>
        public XmlElement CreateNestedElementsInDocument(XmlDocument doc, string[] pathParts)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }
            if (pathParts == null)
            {
                throw new ArgumentNullException("pathParts");
            }

            XmlNode parent = doc;
            XmlElement element = null;
            foreach (string name in pathParts)
            {
                element = null;
                foreach (XmlNode child in parent.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element && child.LocalName == name && child.NamespaceURI == m_namespaceUri)
                    {
                        element = (XmlElement)child;
                        break;
                    }
                }
                if (element == null)
                {
                    if (parent == doc && doc.DocumentElement != null)
                    {
                        return null;
                    }
                    element = doc.CreateElement(m_prefix, name, m_namespaceUri);
                    parent.AppendChild(element);
                }
                parent = element;
            }
            return element;
        }

        /// <summary>
        /// Appends one child element per pair under parent; with replaceExisting, the parent's
        /// child elements of those names are removed first.
        /// </summary>
        public void CreateAdjacentElementsAsChildNodes(XmlElement parent, ReadOnlyCollection<NodeNameAndValuePair> nodes, bool replaceExisting)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            if (nodes == null)
            {
                throw new ArgumentNullException("nodes");
            }

            if (replaceExisting)
            {
                foreach (NodeNameAndValuePair node in nodes)
                {
                    foreach (XmlNode old in parent.SelectNodes("*[local-name()='" + node.Name + "']"))
                    {
                        parent.RemoveChild(old);
                    }
                }
            }
            foreach (NodeNameAndValuePair node in nodes)
            {
                XmlElement child = parent.OwnerDocument.CreateElement(m_prefix, node.Name, m_namespaceUri);
                child.InnerText = node.Value;
                parent.AppendChild(child);
            }
        }
    }

    /// <summary>
    /// An element name and its text.
    /// </summary>
    public struct NodeNameAndValuePair
    {
        private readonly string m_name;
        private readonly string m_value;

        public NodeNameAndValuePair(string name, string value)
        {
            m_name = name;
            m_value = value;
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Value
        {
            get { return m_value; }
        }
    }

    /// <summary>
    /// How a registry value is turned into element text.
    /// </summary>
    public enum NodeType
    {
        IsString,
        IsBool,
        IsMultiString,
        IsInteger
    }

    /// <summary>
    /// How a setting is merged into a configuration document.
    /// </summary>
    public enum MergeType
    {
        Replace
    }
}
