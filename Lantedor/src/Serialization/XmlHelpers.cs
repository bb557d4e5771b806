/*
 * XML utilities built around XmlSerializer and XmlDocument. Serialization writes fragments without
 * a declaration and without the default xsi/xsd namespace attributes, using a writer subclass that
 * suppresses the document start. The generic helpers reuse the per-type serializer and
 * default-instance XML cached in XmlHelpers<T>. Deserialization either throws or falls back to a
 * new default instance, and DeepClone and Clone are a serialize-then-deserialize round trip built
 * on those paths. The node helpers move, add and remove nodes by XPath, and CleanupXml re-emits
 * XML keeping only elements, attributes, text and CDATA.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    public static class XmlHelpers
    {
        /// <summary>
        /// XmlTextWriter that never emits the &lt;?xml ...?&gt; declaration, so the output is a
        /// fragment. Indented mode uses two spaces per level; otherwise no whitespace is added
        /// between nodes.
        /// </summary>
        private class XmlNoDeclTextWriter : XmlTextWriter
        {
            public XmlNoDeclTextWriter(TextWriter w, bool indented = true) : base(w)
            {
                if (indented)
                {
                    Formatting = Formatting.Indented;
                    Indentation = 2;
                }
                else
                {
                    Formatting = Formatting.None;
                }
            }

            public override void WriteStartDocument()
            {
                // Write nothing. This class serializes xml fragments by disabling the good xml header
            }
        }

        /// <summary>
        /// Builds a new XmlSerializer for the runtime type on each call, so it also handles objects
        /// whose static type is object or a base class. The generic overload instead reuses one
        /// cached serializer per T.
        /// </summary>
        public static string SerializeToCompactXml(object objectToSerialize, bool indented = false, bool failSilently = false)
        {
            Guard.ArgumentNotNull(objectToSerialize, "objectToSerialize");
            return SerializeToCompactXml(objectToSerialize, new XmlSerializer(objectToSerialize.GetType()), indented, failSilently);
        }

        public static string SerializeToCompactXml<T>(T objectToSerialize, bool indented = false, bool failSilently = false) where T : class, new()
        {
            // A whitespace result, which the failSilently path produces as an empty string, is
            // replaced with the XML of a freshly constructed T.
            var result = SerializeToCompactXml(objectToSerialize, XmlHelpers<T>.Serializer, indented, failSilently);
            if (string.IsNullOrWhiteSpace(result))
            {
                return XmlHelpers<T>.DefaultXmlString;
            }
            return result;
        }

        public static string SerializeToCompactXml(object objectToSerialize, XmlSerializer serializer, bool indented = false, bool failSilently = false)
        {
            Guard.ArgumentNotNull(objectToSerialize, "objectToSerialize");
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
            // xmlns:xsi and xmlns:xsd to the root element.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            StringBuilder output = new StringBuilder();
            using (StringWriter writer = new StringWriter(output))
            using (XmlTextWriter xmlWriter = new XmlNoDeclTextWriter(writer, indented))
            {
                try
                {
                    serializer.Serialize(xmlWriter, objectToSerialize, ns);
                    // Flush pushes any buffered output into the StringBuilder before it is read
                    // below.
                    xmlWriter.Flush();
                }
                catch (Exception)
                {
                    // With failSilently, any serializer exception yields string.Empty. Otherwise
                    // the exception propagates unchanged.
                    if (failSilently)
                    {
                        return string.Empty;
                    }
                    throw;
                }
                // Read inside the using block, after the flush and before the writers are
                // disposed.
                return output.ToString(); 
            }
        }

        public static string SaveXml(this XmlDocument doc, bool indented = false)
        {
            // A document with no child nodes gives an empty string, and nothing is written.
            if (!doc.HasChildNodes)
            {
                return "";
            }

            var sb = new StringBuilder();

            using (StringWriter stringWriter = new StringWriter(sb))
            using (XmlTextWriter xmlWriter = new XmlNoDeclTextWriter(stringWriter, indented))
            {
                // Saving through XmlNoDeclTextWriter routes any WriteStartDocument call to its
                // empty override.
                doc.Save(xmlWriter);
            }
            return sb.ToString();
        }

        public static string GetNodeInnerText(this XmlDocument sourceDoc, string sourceXpath)
        {
            // Returns null when the XPath matches nothing. Only the first match is read.
            return sourceDoc.SelectSingleNode(sourceXpath)?.InnerText;
        }

        public static XmlNode RemoveNode(this XmlDocument sourceDocument, string sourceXpath)
        {
            // Detaches the first match from its parent and returns it, so callers can reinsert it
            // elsewhere. Returns null when nothing matches.
            XmlNode node = sourceDocument.SelectSingleNode(sourceXpath);
            if (node != null)
            {
                node.ParentNode?.RemoveChild(node);
            }
            return node;
        }

        public static XmlNode AddNewNode(this XmlNode parent, string nodeName, XmlNodeType nodeTypeInNewDoc, string nodeText = null)
        {
            // Attributes go into parent.Attributes, so the parent must have an attribute
            // collection; otherwise ArgumentException is thrown.
            if (nodeTypeInNewDoc == XmlNodeType.Attribute)
            {
                if (parent.Attributes == null)
                {
                    throw new ArgumentException("Invalid parent type to add an attribute", "nodeTypeInNewDoc");
                }
                // An XmlDocument has no OwnerDocument, hence the fallback to the parent itself as
                // the node factory.
                var attribute = ((parent as XmlDocument) ?? parent.OwnerDocument).CreateAttribute(nodeName);
                if (nodeText != null)
                {
                    attribute.InnerText = nodeText;
                }
                return parent.Attributes.Append(attribute);
            }
            // Other node types are created without a prefix or namespace and appended as the last
            // child, and the text is set after appending. Example: AddNewNode(root, "name",
            // XmlNodeType.Element, "x") appends <name>x</name>.
            var ret = ((parent as XmlDocument) ?? parent.OwnerDocument).CreateNode(nodeTypeInNewDoc, null, nodeName, null);
            parent.AppendChild(ret);
            if (nodeText != null)
            {
                ret.InnerText = nodeText;
            }
            return ret;
        }

        public static XmlElement AddNewElement(this XmlNode parent, string nodeName, string nodeText = null)
        {
            // The cast holds because CreateNode with XmlNodeType.Element returns an XmlElement.
            return (XmlElement) AddNewNode(parent, nodeName, XmlNodeType.Element, nodeText);
        }

        public static void MigrateNode(XmlNode original, XmlNode destinationParent, string newName, XmlNodeType? nodeTypeInNewDoc = null, bool overwriteIfExists = false)
        {
            // Works whether destinationParent is a node inside a document or the document itself.
            var destinationDoc = destinationParent.OwnerDocument ?? destinationParent as XmlDocument;
            if (destinationDoc == null)
            {
                throw new InvalidOperationException("There must be a parent document");
            }
            if (overwriteIfExists)
            {
                // newName is used as an XPath relative to the destination parent, and only the
                // first match is removed.
                var existing = destinationParent.SelectSingleNode(newName);
                if (existing != null)
                {
                    existing.ParentNode?.RemoveChild(existing);
                }
            }
            // The target node type defaults to the source node's type, so an element is copied as
            // an element unless nodeTypeInNewDoc says otherwise.
            var newNode = destinationParent.AddNewNode(newName, nodeTypeInNewDoc ?? original.NodeType);
            if ((nodeTypeInNewDoc ?? original.NodeType) == XmlNodeType.Attribute)
            {
                // An attribute target receives only the text of the source. Child nodes and
                // attributes are not copied.
                newNode.InnerText = original.InnerText;
                return;
            }
            foreach (XmlNode childNode in original.ChildNodes)
            {
                // Children are deep-imported copies, so the source node stays intact and may
                // belong to another document. Example: migrating attribute a="5" as an element
                // yields <newName>5</newName>, because the attribute's text child is imported.
                newNode.AppendChild(destinationDoc.ImportNode(childNode, true));
            }
            // Attributes are copied only when both sides have an attribute collection; an
            // attribute source has none.
            if (original.Attributes != null && newNode.Attributes != null)
            {
                foreach (XmlAttribute attribute in original.Attributes)
                {
                    newNode.Attributes.Append((XmlAttribute) destinationDoc.ImportNode(attribute, false));
                }
            }
        }

        public static bool MigrateNode(XmlDocument sourceDocument, XmlNode destinationParent, string sourceXpath, string nameInNewDoc, string valueToIgnore = null, XmlNodeType? nodeTypeInNewDoc = null, bool overwriteIfExists = false)
        {
            // valueToIgnore becomes a filter that skips nodes whose InnerText equals it. Null
            // means every node that is found gets written.
            return MigrateNode(sourceDocument, destinationParent, sourceXpath, nameInNewDoc, valueToIgnore == null ? null : (Predicate<XmlNode>) (n => n.InnerText != valueToIgnore), nodeTypeInNewDoc, overwriteIfExists);
        }

        public static bool MigrateNode(XmlDocument sourceDocument, XmlNode destinationParent, string sourceXpath,
            string nameInNewDoc, Predicate<XmlNode> shouldWrite, XmlNodeType? nodeTypeInNewDoc = null, bool overwriteIfExists = false)
        {
            // The node is removed from the source before the filter runs, so a filtered-out node
            // is still deleted from sourceDocument.
            var node = sourceDocument.RemoveNode(sourceXpath);
            if (node == null)
            {
                // Returns false only when the XPath matches nothing. A node skipped by the filter
                // still returns true.
                return false;
            }
            if (shouldWrite != null && !shouldWrite(node))
            {
                return true;
            }
            MigrateNode(node, destinationParent, nameInNewDoc, nodeTypeInNewDoc, overwriteIfExists);
            return true;
        }

        public static TXml SafeDeserialize<TXml>(string xml) where TXml : class, new()
        {
            // Never returns null here. Errors and empty input already yield a new TXml, and a null
            // deserialization result is replaced in the same way.
            var result = Deserialize<TXml>(xml, true);
            if (result == null)
            {
                result = new TXml();
            }
            return result;
        }

        public static TXml SafeDeserialize<TXml>(TextReader reader) where TXml : class, new()
        {
            // Same rule for a reader. There is no whitespace check, so empty input reaches the
            // serializer, and its failure turns into a new TXml.
            var result = Deserialize<TXml>(reader, true);
            if (result == null)
            {
                result = new TXml();
            }
            return result;
        }

        public static TXml Deserialize<TXml>(string xml, bool ignoreErrors = false) where TXml : class, new()
        {
            // Null, empty or whitespace text gives a new TXml when errors are ignored, and
            // ArgumentException otherwise.
            if (string.IsNullOrWhiteSpace(xml))
            {
                if (ignoreErrors)
                {
                    return new TXml();
                }
                throw new ArgumentException(@"Invalid Xml", xml);
            }
            return Deserialize<TXml>(new StringReader(xml), ignoreErrors);
        }

        private static TXml Deserialize<TXml>(TextReader xml, bool ignoreErrors = false) where TXml : class, new()
        {
            try
            {
                // Uses the serializer cached for TXml in XmlHelpers<TXml>.
                return (TXml)XmlHelpers<TXml>.Serializer.Deserialize(xml);
            }
            catch (Exception)
            {
                // With ignoreErrors, every exception is swallowed and a new default instance is
                // returned, so callers cannot tell bad XML apart from a default object.
                if (!ignoreErrors)
                {
                    throw;
                }
                return new TXml();
            }
        }

        public static TXml DeepClone<TXml>(TXml original) where TXml : class, new()
        {
            // Only members that XmlSerializer writes survive the round trip. Serialization errors
            // propagate, while deserialization errors give a new TXml.
            return SafeDeserialize<TXml>(SerializeToCompactXml(original));
        }

        public static string GetDefaultXml<TXml>() where TXml : class, new()
        {
            // Computed once per TXml, on first use, from a new TXml().
            return XmlHelpers<TXml>.DefaultXmlString;
        }

        /// <summary>
        /// Add an Instance method to serialize any serializable type
        /// </summary>
        public static string Serialize<T>(this T objectToSerialize, bool indented = false, bool failSilently = false) where T : class, ISimpleXmlSerializable, new()
        {
            return SerializeToCompactXml(objectToSerialize, indented, failSilently);
        }

        public static T Clone<T>(this T obj) where T : class, ISimpleXmlSerializable, new()
        {
            // Same as DeepClone, offered as an extension on ISimpleXmlSerializable types.
            return DeepClone(obj);
        }

        public static string CleanupXml(string xml)
        {
            // Runs the streaming overload into a StringWriter and returns its text.
            StringWriter sw = new StringWriter();
            CleanupXml(new StringReader(xml), sw);
            return sw.ToString();
        }

        public static void CleanupXml(TextReader input, TextWriter output)
        {
            // Elements, end tags, text and CDATA are re-emitted. Every other node kind falls
            // through the switch and is dropped, including comments, processing instructions, the
            // declaration and whitespace between tags. Example: "<a>\n  <b/>\n</a>" becomes "<a><b
            // /></a>".
            XmlReader reader = XmlReader.Create(input);
            // CloseOutput false keeps the caller's TextWriter open after Close. The declaration is
            // omitted, and line breaks in written content are replaced by the empty NewLineChars.
            XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings {CloseOutput = false, Indent = false, OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Replace, NewLineChars = ""});

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        writer.WriteStartElement(reader.Name);
                        // Copies all attributes of the current element, including default
                        // attributes.
                        writer.WriteAttributes(reader, true);
                        // An empty element such as <b/> produces no EndElement node from the
                        // reader, so it is closed here.
                        if (reader.IsEmptyElement)
                        {
                            writer.WriteEndElement();
                        }
                        break;
                    case XmlNodeType.EndElement:
                        writer.WriteEndElement();
                        break;
                    case XmlNodeType.Text:
                        writer.WriteString(reader.Value);
                        break;
                    case XmlNodeType.CDATA:
                        writer.WriteCData(reader.Value);
                        break;
                }
                // Flushed after every node, so output reaches the TextWriter while the input is
                // still being read.
                writer.Flush();
            }
            writer.Close();
        }
    }

    /// <summary>
    /// Static state is kept per closed generic type, so each T gets its own serializer and default
    /// string.
    /// </summary>
    public static class XmlHelpers<T> where T : class, new()
    {
        private static string s_defaultXml;
        public static string DefaultXmlString
        {
            get
            {
                // Filled on first read without a lock, so concurrent first reads may each
                // serialize a new T().
                if (s_defaultXml == null)
                {
                    s_defaultXml = XmlHelpers.SerializeToCompactXml(new T());
                }
                return s_defaultXml;
            }
        }

        /// <summary>
        /// Created once per T when the type is initialized, so XmlSerializer construction is not
        /// repeated on every call.
        /// </summary>
        public static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));
    }
}
