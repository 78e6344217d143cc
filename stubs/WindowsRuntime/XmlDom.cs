// Stand-in for the Windows Runtime XML DOM types that IxneVexMail calls (Windows.Data.Xml.Dom XmlDocument, IXmlNode,
// IXmlNodeSelector, IXmlNodeSerializer, XmlElement, XmlAttribute, XmlNodeList, XmlNamedNodeMap); runs on System.Xml
// (XmlDocument, XPath with an XmlNamespaceManager made from the namespaces that SelectSingleNodeNS/SelectNodesNS take).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Windows.Data.Xml.Dom
{
    /// <summary>XPath selection from a node.</summary>
    public interface IXmlNodeSelector
    {
        /// <summary>
        /// The first node that the XPath selects, or null. The namespaces are a PropertySet (or another dictionary)
        /// of prefix to URI, or a string of declarations such as "xmlns:a='uri-a' xmlns:b='uri-b'".
        /// </summary>
        IXmlNode SelectSingleNodeNS(string xpath, object namespaces);

        XmlNodeList SelectNodesNS(string xpath, object namespaces);
    }

    /// <summary>The text of a node.</summary>
    public interface IXmlNodeSerializer
    {
        string InnerText { get; }
    }

    /// <summary>A node of an XML document.</summary>
    public interface IXmlNode : IXmlNodeSelector, IXmlNodeSerializer
    {
        XmlNamedNodeMap Attributes { get; }
    }

    /// <summary>Finds the wrapper of each System.Xml node, and does the work that all node kinds share.</summary>
    internal static class Dom
    {
        internal static IXmlNode Wrap(System.Xml.XmlNode node)
        {
            if (node == null)
            {
                return null;
            }
            if (node is System.Xml.XmlElement element)
            {
                return new XmlElement(element);
            }
            if (node is System.Xml.XmlAttribute attribute)
            {
                return new XmlAttribute(attribute);
            }
            return new XmlOtherNode(node);
        }

        internal static XmlNamespaceManager Namespaces(System.Xml.XmlNode node, object namespaces)
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            if (namespaces is IEnumerable<KeyValuePair<string, object>> map)
            {
                foreach (KeyValuePair<string, object> pair in map)
                {
                    manager.AddNamespace(pair.Key, Convert.ToString(pair.Value));
                }
            }
            else if (namespaces is string declarations)
            {
                foreach (Match m in Regex.Matches(declarations, @"xmlns(?::([\w.-]+))?\s*=\s*(?:'([^']*)'|""([^""]*)"")"))
                {
                    manager.AddNamespace(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                }
            }
            return manager;
        }

        internal static IXmlNode SelectSingleNode(System.Xml.XmlNode node, string xpath, object namespaces)
        {
            return Wrap(node.SelectSingleNode(xpath, Namespaces(node, namespaces)));
        }

        internal static XmlNodeList SelectNodes(System.Xml.XmlNode node, string xpath, object namespaces)
        {
            return new XmlNodeList(node.SelectNodes(xpath, Namespaces(node, namespaces)));
        }
    }

    /// <summary>A node that is neither an element, an attribute nor the document (text, comment, ...).</summary>
    internal sealed class XmlOtherNode : IXmlNode
    {
        private readonly System.Xml.XmlNode node;

        internal XmlOtherNode(System.Xml.XmlNode node) { this.node = node; }

        public string InnerText => node.InnerText;
        public XmlNamedNodeMap Attributes => null;
        public IXmlNode SelectSingleNodeNS(string xpath, object namespaces) => Dom.SelectSingleNode(node, xpath, namespaces);
        public XmlNodeList SelectNodesNS(string xpath, object namespaces) => Dom.SelectNodes(node, xpath, namespaces);
    }

    public sealed class XmlElement : IXmlNode
    {
        private readonly System.Xml.XmlElement node;

        internal XmlElement(System.Xml.XmlElement node) { this.node = node; }

        public string InnerText => node.InnerText;
        public XmlNamedNodeMap Attributes => new XmlNamedNodeMap(node.Attributes);
        public IXmlNode SelectSingleNodeNS(string xpath, object namespaces) => Dom.SelectSingleNode(node, xpath, namespaces);
        public XmlNodeList SelectNodesNS(string xpath, object namespaces) => Dom.SelectNodes(node, xpath, namespaces);
    }

    public sealed class XmlAttribute : IXmlNode
    {
        private readonly System.Xml.XmlAttribute node;

        internal XmlAttribute(System.Xml.XmlAttribute node) { this.node = node; }

        public string Value => node.Value;
        public string InnerText => node.InnerText;
        public XmlNamedNodeMap Attributes => null;
        public IXmlNode SelectSingleNodeNS(string xpath, object namespaces) => Dom.SelectSingleNode(node, xpath, namespaces);
        public XmlNodeList SelectNodesNS(string xpath, object namespaces) => Dom.SelectNodes(node, xpath, namespaces);
    }

    public sealed class XmlDocument
    {
        private readonly System.Xml.XmlDocument node = new System.Xml.XmlDocument();

        public XmlElement DocumentElement => node.DocumentElement == null ? null : new XmlElement(node.DocumentElement);

        public void LoadXml(string xml)
        {
            node.LoadXml(xml);
        }
    }

    /// <summary>The attributes of an element.</summary>
    public sealed class XmlNamedNodeMap
    {
        private readonly XmlAttributeCollection attributes;

        internal XmlNamedNodeMap(XmlAttributeCollection attributes) { this.attributes = attributes; }

        /// <summary>The attribute of that name, or null.</summary>
        public IXmlNode GetNamedItem(string name) => Dom.Wrap(attributes[name]);
    }

    /// <summary>Nodes that an XPath selected, in document order.</summary>
    public sealed class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        private readonly List<IXmlNode> nodes = new List<IXmlNode>();

        internal XmlNodeList(System.Xml.XmlNodeList list)
        {
            foreach (System.Xml.XmlNode node in list)
            {
                nodes.Add(Dom.Wrap(node));
            }
        }

        public int Count => nodes.Count;
        public IXmlNode this[int index] => nodes[index];
        public IEnumerator<IXmlNode> GetEnumerator() => nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => nodes.GetEnumerator();
    }
}
