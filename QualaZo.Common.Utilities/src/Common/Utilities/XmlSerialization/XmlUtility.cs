/*
 * Static helpers for building an XmlDocument by hand: they create a top-level element, create
 * child elements with or without markup content, add attributes, and save the document indented to
 * a .xml file. Each method works directly on the caller's document and elements, and returns the
 * created node where there is one.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace QualaZo.Common.Utilities.XmlSerialization
{
    /// <summary>
    /// Define functions to help modify an XmlFile.
    /// </summary>
    public static class XmlUtility
    {
        #region Static Methods

        /// <summary>
        /// Get the header of the XML file which is contains the header flux name.
        /// </summary>
        /// <param name="pXmlDocument">The xml file to modify.</param>
        /// <param name="pTag">The header flux name.</param>
        /// <returns>The header of the xml file with respect to the header flux name.</returns>
        public static XmlElement GetHeader(XmlDocument pXmlDocument, string pTag)
        {
            // A document holds only one top-level element, so calling this on a document that
            // already has one makes AppendChild throw. A null document gives null.
            if (pXmlDocument == null) return null;
            var subHeader = pXmlDocument.CreateElement(pTag);
            if (subHeader != null)
            {
                pXmlDocument.AppendChild(subHeader);
            }
            return subHeader;
        }

        /// <summary>
        /// Create and element in the document defined by the pTag and set its value to pValue
        /// </summary>
        /// <param name="pXmlDocument">The Xml Document</param>
        /// <param name="pParentElement">The element where to store the new element</param>
        /// <param name="pTag">The Element Tag</param>
        /// <param name="pValue">The Value to write in the element Named pTag</param>
        public static void CreateElementAndSetValue(XmlDocument pXmlDocument, XmlElement pParentElement, string pTag, string pValue)
        {
            // pValue is set as InnerXml, so it is parsed as markup and must be a well-formed
            // fragment; a bare & or < in plain text makes it throw. A null value leaves the
            // element empty.
            var element = CreateEmptyElement(pXmlDocument, pTag, pParentElement);
            if (element != null && pValue != null)
                element.InnerXml = pValue;
        }

        /// <summary>
        /// Create and element in the document defined by the pTag
        /// </summary>
        /// <param name="pXmlDocument">The Xml Document</param>
        /// <param name="pParentElement">The element where to store the new element</param>
        /// <param name="pTag">The Element Name</param>
        public static XmlElement CreateEmptyElement(XmlDocument pXmlDocument, string pTag, XmlElement pParentElement)
        {
            // Without a parent the element is created but left detached, and the caller must
            // append it.
            if (pXmlDocument == null) return null;
            var element = pXmlDocument.CreateElement(pTag);
            if (element != null && pParentElement != null)
            {
                pParentElement.AppendChild(element);
            }
            return element;
        }
       
        /// <summary>
        /// Save an xmlDocument structure to a file.
        /// </summary>
        /// <param name="pXmlDocument">The document to save.</param>
        /// <param name="pFileName">The filename and its path.</param>
        public static void Save(XmlDocument pXmlDocument, string pFileName)
        {
            // Nothing is written unless the name ends in .xml, in any letter case. A missing
            // document or file name is ignored the same way.
            if (pXmlDocument == null || string.IsNullOrEmpty(pFileName) || Path.GetExtension(pFileName).ToLower() != ".xml") return;

            var stringBuilder = new StringBuilder();
            // The document is first rendered with indentation into memory, then the whole text is
            // passed to FileDirect.WriteAllText in one call.
            using (var writer = XmlWriter.Create(new Utf8StringWriter(stringBuilder), new XmlWriterSettings() { Indent = true }))
            {
                pXmlDocument.Save(writer);
            }

            Common.Utilities.Files.FileDirect.WriteAllText(pFileName, stringBuilder.ToString());
        }

        /// <summary>
        /// Add an attribute to an xml element.
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="pParentElement"></param>
        /// <param name="pAttributeName"></param>
        /// <param name="pAttributeValue"></param>
        public static void AddAttribute(XmlDocument xmlDocument, XmlElement pParentElement, string pAttributeName, string pAttributeValue)
        {
            // There are no null checks, so a null document or parent throws. InnerText escapes the
            // value, so any text is accepted.
            var attribute = xmlDocument.CreateAttribute(pAttributeName);
            attribute.InnerText = pAttributeValue;
            pParentElement.Attributes.Append(attribute);
            
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter(StringBuilder pBuilder) : base(pBuilder) { }

            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }
        #endregion
    }
}
