using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    /// <summary>
    /// Reads a settings archive (as SettingsZip writes it: the files in one dated folder) back into
    /// its known settings files, by file name.
    /// </summary>
    public class ZipSettings
    {
        private readonly IList<string> m_knownFileNames;

        public ZipSettings(IList<string> knownFileNames)
        {
            m_knownFileNames = knownFileNames;
        }

        /// <summary>
        /// The contents of the archive's known files, by file name; other entries are left out.
        /// </summary>
        public IDictionary<string, byte[]> ExtractSettings(byte[] zipData)
        {
            var settings = new Dictionary<string, byte[]>(StringComparer.InvariantCultureIgnoreCase);
            using (var zipArchive = new ZipArchive(new MemoryStream(zipData), ZipArchiveMode.Read))
            {
                foreach (var entry in zipArchive.Entries)
                {
                    var fileName = entry.FullName.Split('\\', '/').Last();
                    if (!m_knownFileNames.Contains(fileName, StringComparer.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    using (var stream = entry.Open())
                    using (var content = new MemoryStream())
                    {
                        stream.CopyTo(content);
                        settings[fileName] = content.ToArray();
                    }
                }
            }

            return settings;
        }
    }
}
