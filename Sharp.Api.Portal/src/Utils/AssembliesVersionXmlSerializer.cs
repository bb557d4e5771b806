/*
 * Converts between FileVersion name/version pairs and a flat XML text with a Files root of File
 * elements that carry name and version attributes. Deserialize reads that text with XDocument, and
 * Serialize writes the same shape line by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    public sealed class AssembliesVersionXmlSerializer
    {
        public const string FileName = "AssembliesVersions.xml";

        /// <summary>
        /// Assumption: data resource is a simple XML structure that rarely change therefore it fine to use a simple deserializer 
        /// and no need to use XSD validation
        /// </summary>
        public IList<FileVersion> Deserialize(string data)
        {
            var fileVersions = new List<FileVersion>();

            var content = XDocument.Parse(data);
            // Descendants matches File elements at any depth under the root, not only its direct
            // children.
            var files = content.Root.Descendants("File");
            foreach (var file in files)
            {
                if (!file.HasAttributes)
                    continue;

                var nameAttribute = file.Attribute("name");
                var versionAttribute = file.Attribute("version");

                // Elements lacking either attribute are skipped silently rather than failing the
                // whole parse.
                if (nameAttribute == null || versionAttribute == null)
                    continue;

                var name = nameAttribute.Value;
                var version = versionAttribute.Value;

                // Values stay raw strings, and duplicate names each yield an entry in document
                // order.
                fileVersions.Add(new FileVersion { Name = name, Version = version });
            }

            return fileVersions;
        }

        public string Serialize(IEnumerable<Sharp.Common.Entities.FileVersion> fileVersions)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<Files>");

            foreach (var fileVersion in fileVersions)
            {
                // Name and version are inserted verbatim between double quotes, one element per
                // line.
                stringBuilder.AppendLine($"<File name=\"{fileVersion.Name}\" version=\"{fileVersion.Version}\" />");
            }

            stringBuilder.AppendLine("</Files>");
            return stringBuilder.ToString();
        }
    }
}
