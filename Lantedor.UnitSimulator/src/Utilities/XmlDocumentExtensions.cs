using System.Xml;
using System.Xml.Linq;

namespace Lantedor.UnitSimulator.Utilities
{
    /// <summary>
    /// Provides extension methods for the XmlDocument class.
    /// </summary>
    public static class XmlDocumentExtensions
    {
        /// <summary>
        /// Converts an XmlDocument to an XDocument.
        /// </summary>
        /// <param name="document">XmlDocument to convert.</param>
        /// <returns>The converted document.</returns>
        public static XDocument ToXDocument(this XmlDocument document)
        {
            return ToXDocument(document, LoadOptions.None);
        }

        /// <summary>
        /// Converts an XmlDocument to an XDocument.
        /// </summary>
        /// <param name="document">XmlDocument to convert.</param>
        /// <param name="options">LoadOptions to use to load the document.</param>
        /// <returns>The converted document.</returns>
        public static XDocument ToXDocument(this XmlDocument document, LoadOptions options)
        {
            using (XmlNodeReader reader = new XmlNodeReader(document))
            {
                return XDocument.Load(reader, options);
            }
        }
    }
}
