/*
 * Declares the read-only side of the navigator contract. It has queries that select, evaluate,
 * match or compare from the current node, and properties that describe that node and convert its
 * value. The signatures match those of XPathNavigator, so an implementation can forward each call
 * to one.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Lantedor.Xml.XPath
{
    /// <summary>
    /// Defines the read-only view of a position in an XML document
    /// </summary>
    public interface IXPathPosition : IXmlNamespaceResolver
    {
        /// <summary>
        /// Returns false when the schemas report errors; the handler receives each error as it is
        /// found.
        /// </summary>
        bool CheckValidity(XmlSchemaSet schemas, ValidationEventHandler validationEventHandler);
        /// <summary>
        /// On XPathNavigator this returns XmlNodeOrder.Unknown for nodes in different documents.
        /// </summary>
        XmlNodeOrder ComparePosition(XPathNavigator nav);
        /// <summary>
        /// Compiling once lets one expression be reused by Evaluate, Matches and Select without
        /// parsing the text again.
        /// </summary>
        XPathExpression Compile(string xpath);
        /// <summary>
        /// The result type follows the expression: a double, string, bool or XPathNodeIterator, so
        /// callers must cast the result to match.
        /// </summary>
        object Evaluate(string xpath);
        object Evaluate(XPathExpression expr);
        object Evaluate(string xpath, IXmlNamespaceResolver resolver);
        object Evaluate(XPathExpression expr, XPathNodeIterator context);
        string GetAttribute(string localName, string namespaceURI);
        string GetNamespace(string name);
        bool Matches(string xpath);
        bool Matches(XPathExpression expr);
        XmlReader ReadSubtree();
        XPathNodeIterator Select(string xpath);
        XPathNodeIterator Select(XPathExpression expr);
        XPathNodeIterator Select(string xpath, IXmlNamespaceResolver resolver);
        XPathNodeIterator SelectAncestors(XPathNodeType type, bool matchSelf);
        XPathNodeIterator SelectAncestors(string name, string namespaceURI, bool matchSelf);
        XPathNodeIterator SelectChildren(XPathNodeType type);
        XPathNodeIterator SelectChildren(string name, string namespaceURI);
        XPathNodeIterator SelectDescendants(XPathNodeType type, bool matchSelf);
        XPathNodeIterator SelectDescendants(string name, string namespaceURI, bool matchSelf);
        /// <summary>
        /// Returns the first matching node, or null when nothing matches.
        /// </summary>
        XPathNavigator SelectSingleNode(string xpath);
        XPathNavigator SelectSingleNode(XPathExpression expression);
        XPathNavigator SelectSingleNode(string xpath, IXmlNamespaceResolver resolver);

        string BaseURI { get; }
        bool HasAttributes { get; }
        bool HasChildren { get; }
        string InnerXml { get; set; }
        bool IsEmptyElement { get; }
        bool IsNode { get; }
        string LocalName { get; }
        string Name { get; }
        string NamespaceURI { get; }
        XmlNameTable NameTable { get; }
        XPathNodeType NodeType { get; }
        string OuterXml { get; set; }
        string Prefix { get; }
        IXmlSchemaInfo SchemaInfo { get; }
        object TypedValue { get; }
        object UnderlyingObject { get; }
        string Value { get; }
        /// <summary>
        /// Value is always a string; ValueAs and the ValueAs properties convert it and throw when
        /// it cannot be converted.
        /// </summary>
        object ValueAs(Type returnType);
        object ValueAs(Type returnType, IXmlNamespaceResolver nsResolver);
        bool ValueAsBoolean { get; }
        DateTime ValueAsDateTime { get; }
        double ValueAsDouble { get; }
        int ValueAsInt { get; }
        long ValueAsLong { get; }
        Type ValueType { get; }
        string XmlLang { get; }
        XmlSchemaType XmlType { get; }
    }
}
