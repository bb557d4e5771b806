/*
 * Reads and maintains the update bundle's manifest, Manifest.xml beside the updater. Each updater
 * has one element, named by its class, holding its constants and its bundled files (paths under
 * Files\ with '/' separators) with their SHA-1:
 *   <Manifest>
 *     <Updater Name="CmuUpdater">
 *       <Constant Name="FirmwareFileName" Value="Cmu/cmu.bin" />
 *       <File Name="Cmu/cmu.bin" Sha1="..." />
 *     </Updater>
 *   </Manifest>
 * /REGEN recomputes every SHA-1 (UpdateSha1OnManifest); /MANIF lists again the files of the folders
 * each updater's files are in, with their SHA-1 (UpdateFilesOnManifest). Both return 0 on success,
 * 1 when the manifest can't be read or written, 2 when a listed file can't be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Lantedor.Sharp.Firmware.Helpers
{
    internal class ManifestXmlParser
    {
        private const string ManifestFileName = "Manifest.xml";
        private const string FilesDir = "Files";

        private readonly string m_manifestPath;
        private readonly string m_filesDirectory;

        public ManifestXmlParser()
        {
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            m_manifestPath = Path.Combine(location, ManifestFileName);
            m_filesDirectory = Path.Combine(location, FilesDir);
        }

        public Dictionary<string, string> LoadFilesFromManifest(string updaterName)
        {
            return GetUpdater(Load(), updaterName).Elements("File")
                .ToDictionary(x => (string)x.Attribute("Name"), x => (string)x.Attribute("Sha1") ?? "");
        }

        public Dictionary<string, string> LoadConstantsFromManifest(string updaterName)
        {
            return GetUpdater(Load(), updaterName).Elements("Constant")
                .ToDictionary(x => (string)x.Attribute("Name"), x => (string)x.Attribute("Value"));
        }

        public int UpdateSha1OnManifest()
        {
            return Rewrite(manifest =>
            {
                foreach (var file in manifest.Root.Elements("Updater").Elements("File"))
                {
                    file.SetAttributeValue("Sha1", GetSha1Hash((string)file.Attribute("Name")));
                }
            });
        }

        public int UpdateFilesOnManifest()
        {
            return Rewrite(manifest =>
            {
                foreach (var updater in manifest.Root.Elements("Updater"))
                {
                    var folders = updater.Elements("File").Select(x => GetFolder((string)x.Attribute("Name"))).Distinct().ToList();
                    updater.Elements("File").Remove();
                    foreach (var folder in folders)
                    {
                        foreach (var path in Directory.GetFiles(Path.Combine(m_filesDirectory, folder)).OrderBy(x => x, StringComparer.Ordinal))
                        {
                            var name = folder.Length == 0 ? Path.GetFileName(path) : folder + "/" + Path.GetFileName(path);
                            updater.Add(new XElement("File", new XAttribute("Name", name), new XAttribute("Sha1", GetSha1Hash(name))));
                        }
                    }
                }
            });
        }

        private int Rewrite(Action<XDocument> change)
        {
            XDocument manifest;
            try
            {
                manifest = XDocument.Load(m_manifestPath);
            }
            catch (Exception)
            {
                return 1;
            }

            try
            {
                change(manifest);
            }
            catch (Exception)
            {
                return 2;
            }

            try
            {
                manifest.Save(m_manifestPath);
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private XDocument Load()
        {
            return File.Exists(m_manifestPath) ? XDocument.Load(m_manifestPath) : new XDocument(new XElement("Manifest"));
        }

        private static XElement GetUpdater(XDocument manifest, string updaterName)
        {
            return manifest.Root.Elements("Updater").FirstOrDefault(x => (string)x.Attribute("Name") == updaterName) ?? new XElement("Updater");
        }

        private static string GetFolder(string name)
        {
            var index = name.LastIndexOf('/');
            return index < 0 ? "" : name.Substring(0, index);
        }

        private string GetSha1Hash(string name)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(Path.Combine(m_filesDirectory, name)))
            {
                var sb = new StringBuilder();
                foreach (var b in sha1.ComputeHash(stream))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
