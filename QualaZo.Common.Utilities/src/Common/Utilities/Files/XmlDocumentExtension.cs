using System.IO;
using System.Xml;

namespace QualaZo.Common.Utilities.Files
{
    public static class XmlDocumentExtension
    {
        /// <summary>
        /// Saves the document and flushes the file to the disk before returning.
        /// </summary>
        public static void SaveAndFlush(this XmlDocument document, string path)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                document.Save(stream);
                stream.Flush(true);
            }
        }
    }
}
