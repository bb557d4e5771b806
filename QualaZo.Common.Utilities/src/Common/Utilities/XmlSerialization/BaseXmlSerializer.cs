/*
 * Turns objects into XML and back. A derived class fills and reads one element through its own
 * Serialize(XmlElement) and Deserialize(XmlElement). The public Serialize overloads wrap that
 * element in a new document rooted at a KeyNameRootElement element and hand it out as UTF-8 bytes,
 * a string, a stream or a file. The protected Deserialize overloads go from stream to bytes to
 * string, let GetRootElement find that root and pass it on. The static WriteElement and
 * ReadElement helpers give each supported type one text form, ConvertToString on write and
 * ReadStringValue on read, so a change to either side must be mirrored in the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using QualaZo.Common.Utilities.Files;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.XmlSerialization
{
    /// <summary>
    /// This is the base class to serialize a class or structure to an XML document.
    /// </summary>
    [Serializable]
    public abstract class BaseXmlSerializer
    {
        #region Fields

        /// <summary>
        /// Version found by ReadXmlVersion. It stays null until that method runs, or when the
        /// document has no version instruction. NonSerialized keeps it out of binary serialization
        /// of this [Serializable] class.
        /// </summary>
        [NonSerialized]
        private Version m_xmlVersion;
        #endregion

        #region Public Methods

        /// <summary>
        /// Transform an object to an xml document.
        /// </summary>
        public abstract void Serialize(XmlElement pRootElement);

        /// <summary>
        /// Transform an xml document to an object.
        /// </summary>
        /// <param name="pRootElement">xml document containing the class or structure to deserialize.</param>
        protected abstract void Deserialize(XmlElement pRootElement);

        #endregion

        #region Public Properties

        /// <summary>
        /// Return the current version of the xml.
        /// null if version not specified
        /// </summary>
        public Version XmlVersion
        {
            // Reflects only what ReadXmlVersion last found; no Serialize overload ever sets it.
            get { return this.m_xmlVersion; }
        }

        /// <summary>
        /// Latest version of the XmlSerializer. This value is serialized in in the version associated
        /// to all data.
        /// </summary>
        protected abstract Version CurrentVersion { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Serialize an object into an array of byte.
        /// </summary>
        /// <param name="pBuffer">Array of byte containing the XML of the object</param>
        public void Serialize(out byte[] pBuffer)
        {
            // Encodes the document's OuterXml as UTF-8. The byte-array Deserialize overload
            // decodes with the same encoder, so the two round-trip.
            pBuffer = s_Encoder.GetBytes(Serialize().OuterXml);
        }

        /// <summary>
        /// Serialize an object into a string.
        /// </summary>
        /// <param name="pBuffer">String containing the XML of the object</param>
        public void Serialize(out string pBuffer)
        {
            // The text has no XML declaration, because the private Serialize never adds a
            // declaration node to the document.
            pBuffer = Serialize().OuterXml;
        }

        /// <summary>
        /// Serialize an object into a stream.
        /// </summary>
        /// <param name="pStream">Stream in which the XML of the object is written.</param>
        public void Serialize(Stream pStream)
        {
            // Writes at the stream's current position; the caller owns the stream and its position
            // afterwards.
            Serialize().Save(pStream);
        }

        /// <summary>
        /// Serialize an object into a file.
        /// </summary>
        /// <param name="pFileName">File in which the XML of the object is written.</param>
        public void Serialize(string pFileName)
        {
            XmlDocumentExtension.SaveAndFlush(Serialize(), pFileName);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Serialize the object into an XmlDocument
        /// </summary>
        ///
        private XmlDocument Serialize()
        {
            // Every output starts from a new document whose only top-level node is the
            // KeyNameRootElement element, so GetRootElement can find that element again on load.
            var xmlDocument = new XmlDocument();
            var rootNode = xmlDocument.CreateElement(KeyNameRootElement);
            xmlDocument.AppendChild(rootNode);
            // The root is already attached when derived code writes into it, so everything it
            // appends ends up in the returned document.
            Serialize(rootNode);
            return xmlDocument;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Deserialize an object from a stream.
        /// </summary>
        /// <param name="pStream">Stream in which the XML of the object is read.</param>
        protected void Deserialize(Stream pStream)
        {
            // A null stream is ignored and the object keeps its current values.
            if (pStream == null) return;
            // The stream must report Length. A buffer of that size is filled from the current
            // position, cut to the bytes actually read, and then decoded as UTF-8 by the
            // byte-array overload.
            var buffer = new byte[pStream.Length];
            var total = 0;
            int read;
            while (total < buffer.Length && (read = pStream.Read(buffer, total, buffer.Length - total)) > 0) total += read;
            if (total < buffer.Length) Array.Resize(ref buffer, total);
            Deserialize(buffer);
        }

        /// <summary>
        /// Deserialize an object from an array of byte.
        /// </summary>
        /// <param name="pXmlBuffer">Array of byte containing the XML of the object</param>
        protected void Deserialize(byte[] pXmlBuffer)
        {
            // A null buffer leaves the object as is; otherwise the bytes are decoded with the same
            // UTF-8 encoder that Serialize(out byte[]) uses.
            if (pXmlBuffer == null) return;
            Deserialize(s_Encoder.GetString(pXmlBuffer));
        }

        /// <summary>
        /// Deserialize an object from a string.
        /// </summary>
        /// <param name="pXmlString">String containing the XML of the object</param>
        protected void Deserialize(string pXmlString)
        {
            // Null or empty text is skipped rather than parsed, so nothing is read and no
            // exception is raised.
            if (string.IsNullOrEmpty(pXmlString)) return;
            // Malformed text makes LoadXml throw XmlException, which is passed on. A well-formed
            // document whose top element has another name gives null, and the check below turns
            // that into an exception carrying the whole text.
            var xmlRootElement = GetRootElement(pXmlString);
            if (xmlRootElement == null || xmlRootElement.ChildNodes == null)
            {
                throw new Exception(string.Format("XmlDocument is not valid!! {0}", pXmlString));
            }
            Deserialize(xmlRootElement);
        }

        #endregion

        #region Main XmlElements management

        /// <summary>
        /// Get the RootElement from the Xml string
        /// </summary>
        /// <param name="pXmlString">Note that the xml get as input shouldn't contain any special character as it is not a valid xml file.
        /// eg : &, <, >, ", etc...</param>
        /// <returns>The root element containing all the configuration of this object</returns>
        public static XmlElement GetRootElement(string pXmlString)
        {
            var xmlDocument = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities that the text
            // refers to.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(pXmlString);
            if (xmlDocument.ChildNodes.Count <= 0) return null;

            // Only top-level element nodes are considered, and a document has just one. The result
            // is therefore that element when its name equals KeyNameRootElement, and null
            // otherwise; top-level comments, declarations and processing instructions are passed
            // over.
            return (from XmlNode xmlNode in xmlDocument.ChildNodes where xmlNode.NodeType == XmlNodeType.Element && xmlNode.Name == KeyNameRootElement select (XmlElement) xmlNode).FirstOrDefault();
        }

        /// <summary>
        /// Create the section associated with the class called pClassName.
        /// This section will be childnode of pRootElement.
        /// </summary>
        /// <param name="pRootElement">The Element in which a new element should be created.</param>
        /// <param name="pClassName">Name of the new element.</param>
        public static XmlElement CreateClassXmlElement(XmlElement pRootElement, string pClassName)
        {
            // Returns null instead of throwing when there is no parent or the parent has no owner
            // document. The new element goes last among the parent's children.
            if (pRootElement == null || pRootElement.OwnerDocument == null) return null;
            var xmlElement = pRootElement.OwnerDocument.CreateElement(pClassName);
            pRootElement.AppendChild(xmlElement);
            return xmlElement;
        }

        /// <summary>
        /// Create a ProccessingInstruction in order to store the Xml version used for the serialization.
        /// This instruction is then inserted in pXmlNode
        /// </summary>
        /// <param name="pXmlNode">The Section where the element is inserted.</param>
        /// <param name="pVersion">The version of the current format.</param>
        protected static void WriteXmlVersion(XmlNode pXmlNode, Version pVersion)
        {
            // Does nothing when either argument is null. The version is stored as a processing
            // instruction named KeyNameVersion holding Version.ToString(); ReadXmlVersion looks
            // for it among the direct children of the same node.
            if (pXmlNode == null || pVersion == null) return;
            var versionNode = pXmlNode.OwnerDocument.CreateProcessingInstruction(KeyNameVersion, pVersion.ToString());
            pXmlNode.AppendChild(versionNode);
        }

        /// <summary>
        /// Copy an object value into pXmlNode. The new key is pKey.
        /// </summary>
        public static void WriteElementValue(XmlNode pXmlNode, string pKey, object pValue)
        {
            // A null value writes no element at all, so a later ReadElementValue for the same key
            // falls back to its default.
            if (pXmlNode == null || pValue == null || pXmlNode.OwnerDocument == null) return;
            var xmlElement = pXmlNode.OwnerDocument.CreateElement(pKey);
            // A nested serializer writes its own subtree into the new element, which then acts as
            // its root; every other value becomes text through ConvertToString.
            if (pValue.GetType().IsSubclassOf(typeof(BaseXmlSerializer)))
            {
                ((BaseXmlSerializer)pValue).Serialize(xmlElement);
            }
            else
            {
                // InnerXml parses the text as markup. This works because ConvertToString escapes
                // &, <, >, ' and " in strings, so the parsed text equals the original value.
                xmlElement.InnerXml = ConvertToString(pValue);
            }
            // The element is appended only after it is filled, so an exception from
            // ConvertToString for an unsupported type leaves pXmlNode unchanged.
            pXmlNode.AppendChild(xmlElement);
        }

        /// <summary>
        /// Copy an array to a node.
        /// </summary>
        /// <param name="pXmlNode">Xml node in which the data is copy.</param>
        /// <param name="pKey">Key of the new xml element. eg. &lt;pKey&gt;values&lt;pKey&gt;</param>
        /// <param name="pArray">Array of data. Only serializable class or serializable type are supported. (eg. int, string, double... and all classes derived from XmlSerialization).</param>
        public static void WriteElementArray(XmlNode pXmlNode, string pKey, Array pArray)
        {
            // Null or empty arrays write nothing, so ReadElementArray later returns the caller's
            // default for them rather than an empty array.
            if (pXmlNode == null || pArray == null || pXmlNode.OwnerDocument == null || pArray.Length <= 0) return;
            var arrayType = pArray.GetType();
            var xmlElement = pXmlNode.OwnerDocument.CreateElement(pKey);

            // The switch uses the exact runtime type name, so a byte[] passed as Array still takes
            // the Base64 branch.
            switch (arrayType.FullName)
            {
                // Byte[] -> Modify the coding to Base 64
                case "System.Byte[]":
                    xmlElement.InnerXml = Convert.ToBase64String((byte[])pArray);
                    break;

                // SByte[] -> Modify the coding to Base 64
                case "System.SByte[]":
                    var bytes = new byte[pArray.Length];
                    // BlockCopy copies raw bits, so an sbyte of -1 becomes the byte 255 before
                    // Base64 encoding; ReadElementArray copies the bits back into an sbyte[].
                    Buffer.BlockCopy(pArray, 0, bytes, 0, bytes.Length);
                    xmlElement.InnerXml = Convert.ToBase64String(bytes);
                    break;

                // classic array.
                default:
                    // Each entry becomes an Item child written by WriteElementValue, so entries
                    // may be primitives or nested serializers. A null entry writes no Item, and
                    // ReadElementArray sizes the array by the Items it finds.
                    foreach (var value in pArray)
                    {
                        WriteElementValue(xmlElement, KeyNameItem, value);
                    }
                    break;
            }

            pXmlNode.AppendChild(xmlElement);
        }

        /// <summary>
        /// Copy a generic Dictionary to a node.
        /// The dictionary is stored as a pair of TKey, TValue for each element.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="xmlNode"></param>
        /// <param name="key"></param>
        /// <param name="dictionary"></param>
        protected static void WriteElementDictionary<TKey, TValue>(XmlNode xmlNode, string key, IDictionary<TKey, TValue> dictionary)
        {
            // Null or empty dictionaries write nothing, and ReadElementDictionary then returns
            // null rather than an empty dictionary.
            if (xmlNode == null || dictionary == null || xmlNode.OwnerDocument == null || dictionary.Count <= 0) return;
            var dictionaryElement = xmlNode.OwnerDocument.CreateElement(key);

            foreach (var kvp in dictionary)
            {
                // Each pair becomes one Item element with a Key child and a Value child, both
                // written by WriteElementValue. A null value gives an Item that holds only a Key.
                var itemElement = xmlNode.OwnerDocument.CreateElement(KeyNameItem);

                WriteElementValue(itemElement, KeyNameDictionaryKey, kvp.Key);
                WriteElementValue(itemElement, KeyNameDictionaryValue, kvp.Value);

                dictionaryElement.AppendChild(itemElement);
            }

            xmlNode.AppendChild(dictionaryElement);
        }

        /// <summary>
        /// Name of the XmlElement where the serialized object is stored.
        /// </summary>
        public const string KeyNameRootElement = "QualaZoObject";
        /// <summary>
        /// The name of the processing instruction containing the serialized version.
        /// </summary>
        const string KeyNameVersion = "QualaZoSerializedVersion";
        /// <summary>
        /// The name of an Xml element contains in a xmlElement for an array.
        /// </summary>
        const string KeyNameItem = "Item";
        /// <summary>
        /// Name of the key corresponding to a dictionary key in an Xml dictionary element.
        /// </summary>
        const string KeyNameDictionaryKey = "Key";
        /// <summary>
        /// Name of the key corresponding to a dictionary value in an Xml dictionary element.
        /// </summary>
        const string KeyNameDictionaryValue = "Value";
        /// <summary>
        /// Convert encoding using UTF8.
        /// </summary>
        private static readonly UTF8Encoding s_Encoder = new UTF8Encoding();

        /// <summary>
        /// Pair of characters which can't be used in an xml file.
        /// </summary>
        static readonly List<KeyValuePair<string, string>> s_XmlTextReplacement = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("&", "&amp;"), new KeyValuePair<string, string>("<", "&lt;"), new KeyValuePair<string, string>(">", "&gt;"), new KeyValuePair<string, string>("'", "&apos;"), new KeyValuePair<string, string>("\"", "&quot;") };

        /// <summary>
        /// Convert from an object to string.
        /// </summary>
        /// <param name="pValue"></param>
        /// <returns></returns>
        static string ConvertToString(object pValue)
        {
            // The switch uses the full type name. Each case's text form must match the parse in
            // the same case of ReadStringValue.
            var valueType = pValue.GetType();
            switch (valueType.FullName)
            {
                // Specific cases
                case "System.Single":
                    var fValue = (float)pValue;
                    // Any value below 0.01, which includes zero and every negative value, uses
                    // exponent notation with eight decimals. For example, 0.005f becomes
                    // 5.00000000E-003, while 0.5f stays 0.5; both use the invariant culture and are
                    // read back by float.Parse.
                    if (fValue < 0.01f) return fValue.ToString("E8", CultureInfo.InvariantCulture);  // handle negative exponent issue
                    return fValue.ToString(CultureInfo.InvariantCulture);
                case "System.Double":
                    var dValue = (double)pValue;
                    // Same rule as for float, with sixteen decimals: -2.0 becomes
                    // -2.0000000000000000E+000, while 12.25 is written as 12.25.
                    if (dValue < 0.01) return dValue.ToString("E16", CultureInfo.InvariantCulture); // handle negative exposant issue
                    return dValue.ToString(CultureInfo.InvariantCulture);
                case "System.Decimal":
                    // Decimal always uses plain invariant-culture notation, with a dot as the
                    // separator and no exponent.
                    return ((decimal)pValue).ToString(CultureInfo.InvariantCulture);

                // Simple types (No specific format treatment)
                // change some characters for String conversion.
                case "System.String":
                    var pStringValue = (string)pValue;
                    // Replacements run in list order with & first, so the & in entities added
                    // later for <, > and quotes is not escaped a second time. Traced on a<b&c: the
                    // & step gives a<b&amp;c, then the < step gives a&lt;b&amp;c.
                    foreach (var xmltextPair in s_XmlTextReplacement)
                    {
                        if (pStringValue.Contains(xmltextPair.Key))
                        {
                            pStringValue = pStringValue.Replace(xmltextPair.Key, xmltextPair.Value);
                        }
                    }
                    return pStringValue;
                case "System.Boolean":
                case "System.Byte":
                case "System.SByte":
                case "System.Int16":
                case "System.Int32":
                case "System.Int64":
                case "System.Guid":
                    // Guid.ToString gives the hyphenated form that new Guid(string) accepts, and
                    // Boolean gives True or False, which bool.Parse reads back.
                    return pValue.ToString();
                // Other specific types
                case "System.DateTime":
                    // FFFFFFF writes up to seven fraction digits and drops trailing zeros. The
                    // format string must stay identical to the one given to ParseExact in
                    // ReadStringValue, and DateTimeKind is not written.
                    return ((DateTime)pValue).ToString("MM/dd/yyyy HH:mm:ss:FFFFFFF", CultureInfo.InvariantCulture);
                case "System.TimeSpan":
                    // TimeSpan's default ToString gives the constant [-][d.]hh:mm:ss[.fffffff]
                    // form, which TimeSpan.Parse reads back.
                    return ((TimeSpan)pValue).ToString();

                // Known colours are written by name, for example Red; any other colour is written
                // as its ARGB value in a signed int, so opaque colours give negative numbers.
                // ReadStringValue tries an integer first, then a name.
                case "System.Drawing.Color":
                    // Color setter
                    if (!((Color)pValue).IsKnownColor)
                        return ((Color)pValue).ToArgb().ToString();
                    else
                        return ((Color)pValue).Name;

                case "System.Drawing.RectangleF":
                    var rValue = (RectangleF)pValue;
                    return string.Format(CultureInfo.InvariantCulture, "{{X={0},Y={1},Width={2},Height={3}}}", rValue.X, rValue.Y, rValue.Width, rValue.Height);
                case "System.Drawing.SizeF":
                    var sValue = (SizeF)pValue;
                    return string.Format(CultureInfo.InvariantCulture, "{{Width={0}, Height={1}}}", sValue.Width, sValue.Height);

                // Other empirical types
                default:
                    // Enums are written by member name; Enum.Parse on read also accepts
                    // comma-joined flag combinations.
                    if (valueType.IsEnum) return pValue.ToString();
                    // Value types not handled above, such as Point, fall back to ToString.
                    // ReadStringValue parses Point, RectangleF and SizeF back from the brace
                    // forms written here.
                    if (valueType.IsAnsiClass && !valueType.IsClass) return pValue.ToString();
                    // Reference types other than string and nested serializers end here, so
                    // WriteElementValue and WriteElementArray throw for them.
                    throw new Exception(string.Format("Xml custom serialization does not support {0} type.", valueType.FullName));
            }
        }

        #endregion

        #region ReadXmlElements

        /// <summary>
        /// Read a specific section of the XmlElement named pClassName.
        /// </summary>
        /// <param name="pRootElement"></param>
        /// <param name="pClassName"></param>
        protected static XmlElement ReadClassXmlElement(XmlElement pRootElement, string pClassName)
        {
            // Returns null when there is no root or no element with that name. The search includes
            // the root itself and goes depth-first, so the match may sit at any depth below it
            // rather than being a direct child.
            if (pRootElement == null) return null;
            var node = GetXmlNodeNamed(pRootElement, pClassName);
            return node != null ? node as XmlElement : null;
        }

        /// <summary>
        /// Find an xml node with a specific name.
        /// </summary>
        /// <param name="pRootElement">The root element in which to perform the search.</param>
        /// <param name="pNodeName">The name of the desired node.</param>
        protected static XmlNode GetXmlNodeNamed(XmlNode pRootElement, string pNodeName)
        {
            // Pre-order search: the node itself is tested before its children, and the first match
            // in document order wins. The caller must pass a non-null node.
            if (pRootElement.Name == pNodeName)
                return pRootElement;

            foreach (XmlNode childNode in pRootElement.ChildNodes)
            {
                // Only element children are searched; text, comments and processing instructions
                // are skipped.
                if (childNode.NodeType != XmlNodeType.Element)
                    continue;
                var foundNode = GetXmlNodeNamed(childNode, pNodeName);
                if (foundNode != null)
                    return foundNode;
            }
            return null;
        }

        /// <summary>
        /// Read the version stored in an Xml document.
        /// </summary>
        /// <param name="pRootElement">RootElement</param>
        protected void ReadXmlVersion(XmlElement pRootElement)
        {
            // The XPath looks only at processing-instruction children of pRootElement that bear
            // the KeyNameVersion name used by WriteXmlVersion, so this literal must change along
            // with that constant. new Version throws when the stored text is not a valid version
            // string.
            var versionNode = pRootElement.SelectSingleNode("processing-instruction(\"QualaZoSerializedVersion\")");
            // If no version, assume no version.
            m_xmlVersion = versionNode == null ? null : new Version(versionNode.Value);
        }

        /// <summary>
        /// Read an value from an element following level of the pointer in the Xml string and return the Value as an object.
        /// </summary>
        /// <param name="pXmlNode">Xml node in which the data is copy.</param>
        /// <param name="pKey">Key of the new xml element. eg. &lt;pKey&gt;values&lt;pKey&gt;</param>
        /// <param name="pDefaultValue">value used as default if no value is found.</param>
        /// <param name="pType">Type of the result.</param>
        /// <returns></returns>
        public static object ReadElementValue(XmlNode pXmlNode, string pKey, object pDefaultValue, Type pType)
        {
            // A null node, or a key with no matching child, yields pDefaultValue. A null pKey
            // reads pXmlNode itself, which is how ReadElementArray reads each Item.
            if (pXmlNode == null) return pDefaultValue;
            // SelectSingleNode treats pKey as an XPath relative to pXmlNode, so a plain name
            // selects the first child element with that name.
            var xmlNode = pKey == null ? pXmlNode : pXmlNode.SelectSingleNode(pKey);
            if (xmlNode == null) return pDefaultValue;

            // Specific XmlSerializer. Note that XmlReaderSettings should be set to CheckCharacter = false.
            if (pType.IsSubclassOf(typeof(BaseXmlSerializer))) return Activator.CreateInstance(pType, xmlNode);
            // A serializer subclass is built from a public constructor that takes the node. A type
            // whose simple name is StreetNumber, in any namespace, is built from a constructor
            // that takes the node's inner XML string.
            if (pType.Name == "StreetNumber") return Activator.CreateInstance(pType, xmlNode.InnerXml);

            // Standard Serialization.
            if (pType.IsValueType || pType.FullName == "System.String") return ReadStringValue(xmlNode.InnerXml, pDefaultValue, pType);
            // Reached only for reference types that are neither string, a serializer nor
            // StreetNumber, so the default comes back unchanged. Nullable<T> counts as a value
            // type and is handled by ReadStringValue.
            return pDefaultValue;
        }

        /// <summary>
        /// Get an element with a specific name.
        /// </summary>
        /// <param name="pXmlNode">XmlNode containing the xmlNode to read.</param>
        /// <param name="pKey">Key or tag to select for the element value. All element with the same key are read contrary to the dictionnary. Can be null.</param>
        /// <param name="pValue">The default value of the array.</param>
        /// <param name="pType">The type of the array.</param>
        /// <returns>The array created.</returns>
        public static Array ReadElementArray(XmlNode pXmlNode, string pKey, Array pValue, Type pType)
        {
            // Remove specific characters
            if (pXmlNode == null || !pType.IsArray) return pValue;
            // The container element is found by pKey; when it is missing, or pType is not an array
            // type, the caller's pValue is returned.
            var element = pXmlNode.SelectSingleNode(pKey);
            if (element == null) return pValue;
            // Byte and sbyte arrays are read as one Base64 string, matching WriteElementArray;
            // every other array is read from its Item children.
            switch (pType.FullName)
            {
                // Byte Array
                case "System.Byte[]":
                    try
                    {
                        // Text that is not valid Base64 is reported as a general exception that
                        // carries the node text.
                        return Convert.FromBase64String(element.InnerXml);
                    }
                    catch (Exception)
                    {
                        throw new Exception(string.Format("XmlSerializer: Can not convert node {0} to byte[]", element.InnerXml));
                    }

                // SByte Array
                case "System.SByte[]":
                try
                {
                    var fromBase64String = Convert.FromBase64String(element.InnerXml);
                    var convert64String = new sbyte[fromBase64String.Length];
                    // Copies the bits back unchanged, so a stored byte of 255 becomes -1 again.
                    Buffer.BlockCopy(fromBase64String, 0, convert64String, 0, fromBase64String.Length);
                    return convert64String;
                }
                catch (Exception)
                {
                    throw new Exception(string.Format("XmlSerializer: Can not convert node {0} to byte[]", element.InnerXml));
                }

                // Other types
                default:
                    // Only direct Item children count; when there are none, pValue is returned
                    // instead of an empty array.
                    var nodeList = element.SelectNodes(KeyNameItem);
                    if (nodeList == null || nodeList.Count <= 0) return pValue;
                    var baseType = pType.GetElementType();

                    // The array gets one slot per Item, and its element type comes from pType, not
                    // from the stored data.
                    var arrayElements = Array.CreateInstance(baseType, nodeList.Count);
                    for (var i = 0; i < nodeList.Count; i++)
                    {
                        // Each Item is read with a null key, so the Item itself is the value node.
                        // The slot's current value, which is the element type's default, is the
                        // fallback when the type cannot be parsed.
                        if (nodeList[i] != null)
                            arrayElements.SetValue(ReadElementValue(nodeList[i], null, arrayElements.GetValue(i), baseType), i);
                    }

                    return arrayElements;
            }
        }

        /// <summary>
        /// Read a generic dictionary from the xml document as a list of TKeys, TValues.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="xmlNode"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static Dictionary<TKey, TValue> ReadElementDictionary<TKey, TValue>(XmlNode xmlNode, string key)
        {
            // Returns null, not an empty dictionary, when the node, the container or its Item
            // children are missing; this matches WriteElementDictionary writing nothing for empty
            // input.
            if (xmlNode == null) return null;
            var dictionaryElement = xmlNode.SelectSingleNode(key);
            if (dictionaryElement == null) return null;

            var keyValuePairNodes = dictionaryElement.SelectNodes(KeyNameItem);
            if (keyValuePairNodes == null || keyValuePairNodes.Count <= 0) return null;

            // Capacity is set to the number of Items, since each Item holds exactly one pair.
            var dict = new Dictionary<TKey, TValue>(keyValuePairNodes.Count);
            foreach (XmlNode kvpNode in keyValuePairNodes)
            {
                if (kvpNode == null) continue;
                // Both parts are read with a null default, so a missing Value child, as written
                // for a null value, comes back as null before the cast.
                var mapKey = (TKey) ReadElementValue(kvpNode, KeyNameDictionaryKey, null, typeof (TKey));
                var mapValue = (TValue) ReadElementValue(kvpNode, KeyNameDictionaryValue, null, typeof (TValue));
                // Add throws ArgumentException when the XML holds the same key twice.
                dict.Add(mapKey, mapValue);
            }

            return dict;
        }

        /// <summary>
        /// Convert an xml value (string) to a specific type.
        /// </summary>
        /// <param name="pStringValue"></param>
        /// <param name="pDefaultValue"></param>
        /// <param name="pType"></param>
        /// <returns></returns>
        private static object ReadStringValue(string pStringValue , object pDefaultValue, Type pType)
        {
            // Each case reverses the matching ConvertToString case. The Parse methods throw
            // FormatException or OverflowException on text that does not fit the type.
            switch (pType.FullName)
            {
                // Specific types
                case "System.Boolean":
                    // bool.Parse ignores case and surrounding whitespace, so both True and true
                    // are accepted.
                    return bool.Parse(pStringValue);

                // Simple types (No specific format treatment)
                // change some characters for String conversion.
                case "System.String":
                    // A null string becomes empty. Otherwise the loop undoes the escaping,
                    // replacing each entity with its character in reverse list order, so &amp;
                    // is undone last.
                    if (pStringValue == null) return string.Empty;
                    var convertedString = pStringValue;
                    foreach (var xmltextPair in Enumerable.Reverse(s_XmlTextReplacement))
                    {
                        if (convertedString.Contains(xmltextPair.Value))
                        {
                            convertedString = convertedString.Replace(xmltextPair.Value, xmltextPair.Key);
                        }
                    }
                    return convertedString;
                case "System.Byte":
                    return byte.Parse(pStringValue);
                case "System.SByte":
                    return sbyte.Parse(pStringValue);
                case "System.Int16":
                    return short.Parse(pStringValue);
                case "System.Int32":
                    return int.Parse(pStringValue);
                case "System.Int64":
                    return long.Parse(pStringValue);

                // Specific conversion for Formating purpose
                case "System.Single":
                    // The floating types use the invariant culture and the Float style, which
                    // accepts the exponent form written for values below 0.01.
                    return float.Parse(pStringValue, CultureInfo.InvariantCulture);
                case "System.Double":
                    return double.Parse(pStringValue, CultureInfo.InvariantCulture);
                case "System.Decimal":
                    return decimal.Parse(pStringValue, CultureInfo.InvariantCulture);

                // Other specific types
                case "System.DateTime":
                    // Must use exactly the format string of ConvertToString; the parsed value has
                    // DateTimeKind Unspecified.
                    return DateTime.ParseExact(pStringValue, "MM/dd/yyyy HH:mm:ss:FFFFFFF", CultureInfo.InvariantCulture);
                case "System.TimeSpan":
                    return TimeSpan.Parse(pStringValue);
                case "System.Guid":
                    return new Guid(pStringValue);
                case "System.Drawing.Color":
                    // Color.FromName does not throw on an unknown name; it returns a colour whose
                    // IsKnownColor is false.
                    Color color;
                    int colorValue;
                    
                    // Test if we serialized and int color, or a specific color.
                    if (int.TryParse(pStringValue, out colorValue))
                        color = Color.FromArgb(colorValue);
                    else
                    {
                        color = Color.FromName(pStringValue);
                    }

                    return color;

                case "System.Drawing.Point": 
                    // Point, RectangleF and SizeF are parsed from the brace text that the default
                    // branch of ConvertToString writes.
                    return ParsePoint(pStringValue);
                case "System.Drawing.RectangleF": 
                    return ParseRectangleF(pStringValue);
                case "System.Drawing.SizeF": 
                    return ParseSizeF(pStringValue);
                case "QualaZo.Common.Utilities.Geometry.Point2d":
                    // These two types are parsed by their own static Parse methods.
                    return Point2d.Parse(pStringValue);
                case "QualaZo.Common.Utilities.Geometry.Heading":
                    return Heading.Parse(pStringValue);
                    
                // Other empirical types
                default:
                    // This Enum.Parse overload is case-sensitive and throws on an unknown name.
                    if (pType.IsEnum) 
                        return Enum.Parse(pType, pStringValue);
                    // For Nullable<T> the text is parsed as T. For example, an int? stored as 42
                    // comes back as a boxed 42, which unboxes to int?.
                    if (pType.IsGenericType && pType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        return ReadStringValue(pStringValue, pDefaultValue, pType.GetGenericArguments()[0]); // recursive call for nullable<T>
                    // Value types with no case here give back the caller's default.
                    return pDefaultValue;
            }
        }

        /// <summary>
        /// Parses the {X=3,Y=-4} form: X lies between {X= and ,Y=, and Y lies between ,Y= and the
        /// closing brace. Traced on that example, yi is 4, so X is taken from index 3 with length
        /// 1, giving 3, and Y from index 7 with length 10-1-7=2, giving -4. A part that is not an
        /// integer throws an exception naming that part.
        /// </summary>
        private static Point ParsePoint(string s)
        {
            if (!s.StartsWith("{X="))
                throw new Exception("Invalid point string (does not start with {X=): " + s);
            if (!s.EndsWith("}"))
                throw new Exception("Invalid point string (does not start with }): " + s);
            var yi = s.IndexOf(",Y=", StringComparison.InvariantCulture);
            if (yi < 0)
                throw new Exception("Invalid point string (does not contain ,Y=): " + s);

            var xString = s.Substring("{X=".Length, yi - "{X=".Length);
            var yStartIndex = yi + ",Y=".Length;
            var yString = s.Substring(yStartIndex, s.Length - "}".Length - yStartIndex);

            int x;
            if (!int.TryParse(xString, out x))
                throw new Exception("Invalid point string (X part " + xString + " is not valid): " + s);
            int y;
            if (!int.TryParse(yString, out y))
                throw new Exception("Invalid point string (Y part " + yString + " is not valid): " + s);
            return new Point(x, y);
        }

        /// <summary>
        /// Parses the {X=..,Y=..,Width=..,Height=..} form written by RectangleF.ToString, with each
        /// number read in the invariant culture. For example, {X=1.5,Y=2,Width=10,Height=4} gives x
        /// 1.5, y 2, width 10 and height 4.
        /// </summary>
        private static RectangleF ParseRectangleF(string s)
        {
            if (!s.StartsWith("{X="))
                throw new Exception("Invalid RectangleF string (does not start with {X=): " + s);
            var yi = s.IndexOf(",Y=", StringComparison.InvariantCulture);
            if (yi < 0)
                throw new Exception("Invalid RectangleF string (does not contain ,Y=): " + s);
            var wi = s.IndexOf(",Width=", StringComparison.InvariantCulture);
            if (wi < 0)
                throw new Exception("Invalid RectangleF string (does not contain ,Width=): " + s);
            var hi = s.IndexOf(",Height=", StringComparison.InvariantCulture);
            if (hi < 0)
                throw new Exception("Invalid RectangleF string (does not contain ,Height=): " + s);
            if (!s.EndsWith("}"))
                throw new Exception("Invalid RectangleF string (does not start with }): " + s);
            // Without this check, markers in another order would give negative substring lengths
            // below.
            if (yi >= wi || wi >= hi)
                throw new Exception("Invalid RectangleF string (parts are in wrong order): " + s);

            var xString = s.Substring("{X=".Length, yi - "{X=".Length);
            var yiStartIndex = yi + ",Y=".Length;
            var yString = s.Substring(yiStartIndex, wi - yiStartIndex);
            var wiStartIndex = wi + ",Width=".Length;
            var wString = s.Substring(wiStartIndex, hi - wiStartIndex);
            var hiStartIndex = hi + ",Height=".Length;
            // The last part runs up to, but not including, the closing brace.
            var hString = s.Substring(hiStartIndex, s.Length - "}".Length - hiStartIndex);

            float x;
            if (!float.TryParse(xString, NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                throw new Exception("Invalid RectangleF string (X part " + xString + " is not valid): " + s);
            float y;
            if (!float.TryParse(yString, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                throw new Exception("Invalid RectangleF string (Y part " + yString + " is not valid): " + s);
            float w;
            if (!float.TryParse(wString, NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                throw new Exception("Invalid RectangleF string (Width part " + wString + " is not valid): " + s);
            float h;
            if (!float.TryParse(hString, NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                throw new Exception("Invalid RectangleF string (Height part " + hString + " is not valid): " + s);
            return new RectangleF(x, y, w, h);
        }

        /// <summary>
        /// Parses {Width=3, Height=4.5} into 3 and 4.5. Unlike the other two forms, this one has a
        /// space after the comma, as SizeF.ToString writes it, so the search looks for ', Height='.
        /// </summary>
        private static SizeF ParseSizeF(string s)
        {
            if (!s.StartsWith("{Width="))
                throw new Exception("Invalid SizeF string (does not start with {Width=): " + s);
            var hi = s.IndexOf(", Height=", StringComparison.InvariantCulture);
            if (hi < 0)
                throw new Exception("Invalid SizeF string (does not contain , Height=): " + s);
            if (!s.EndsWith("}"))
                throw new Exception("Invalid SizeF string (does not start with }): " + s);

            var wString = s.Substring("{Width=".Length, hi - "{Width=".Length);
            var hiStartIndex = hi + ", Height=".Length;
            var hString = s.Substring(hiStartIndex, s.Length - "}".Length - hiStartIndex);

            float w;
            if (!float.TryParse(wString, NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                throw new Exception("Invalid RectangleF string (Width part " + wString + " is not valid): " + s);
            float h;
            if (!float.TryParse(hString, NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                throw new Exception("Invalid RectangleF string (Height part " + hString + " is not valid): " + s);
            return new SizeF(w, h);
        }

        #endregion
    }
}
