using System.IO;
using System.Xml;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public static class XmlDocumentExtensions
    {
        /// <summary>
        /// Saves the document and flushes the file to the disk before returning.
        /// </summary>
        public static void SaveAndFlush(this XmlDocument document, string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                document.Save(stream);
                stream.Flush(true);
            }
        }
    }
}
