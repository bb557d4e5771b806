/*
 * Loads, caches and saves the plate reader settings as XML in PlateReader.config under the
 * application base directory, through an IFileSystem. GetPlateReaderConfiguration fills a static
 * instance on its first call and returns it afterwards, so later calls ignore their fileSystem
 * argument and any edits to the file. A missing file yields defaults that are written back, while
 * unparsable XML yields defaults kept only in memory.
 */
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot]
    public class PlateReaderConfiguration
    {
        #region Members
        const string ConfigFileName = "PlateReader.config";

        private static PlateReaderConfiguration s_currentConfiguration;
        #endregion

        #region Configuration properties

        public string LastRequestedExtensionName { get; set; }

        public string LastRequestedExtensionVersion { get; set; }

        public string DumpFolder { get; set; }

        public bool GenerateDumpFiles { get; set; }

        public bool WaitForDebugger {get;set;}
        #endregion

        #region Initialization

        /// <summary>
        /// Values for a new configuration: no extension requested, dump files off, no wait for a
        /// debugger.
        /// </summary>
        private PlateReaderConfiguration()
        {
            LastRequestedExtensionName = SharpExtensions.NoneExtension.Name;
            LastRequestedExtensionVersion = SharpExtensions.NoneExtension.Version;
            DumpFolder = @"E:\";
            GenerateDumpFiles = false;
            WaitForDebugger = false;
        }

        #endregion
        /// <summary>
        /// Gets the current Plate reader configuration.
        /// </summary>
        /// <returns></returns>
        public static PlateReaderConfiguration GetPlateReaderConfiguration(IFileSystem fileSystem)
        {
            if (s_currentConfiguration == null)
            {
                // Only FileNotFoundException is caught; other file system errors reach the caller
                // and leave the cache null, so the next call tries again.
                try
                {
                    var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
                    if (fileSystem.Exists(configPath))
                    {
                        var content = fileSystem.ReadAllText(configPath);
                        s_currentConfiguration = LoadConfiguration(content);

                        // LoadConfiguration returns null for XML it cannot parse; this fallback
                        // keeps the method from returning null and leaves the file untouched.
                        if (s_currentConfiguration == null)
                        {
                            s_currentConfiguration = new PlateReaderConfiguration();
                        }
                    }
                    else
                    {
                        CreateDefaultConfiguration(fileSystem);
                    }
                }
                catch (FileNotFoundException)
                {
                    // Reading reported the file missing despite the Exists check, so it is treated
                    // like a missing file.
                    CreateDefaultConfiguration(fileSystem);
                }
            }
            
            return s_currentConfiguration;
        }

        public bool SaveConfiguration(IFileSystem fileSystem)
        {
            try
            {
                StringBuilder output = new StringBuilder();
                using (StringWriter stringWriter = new StringWriter(output))
                {
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding xsi and xsd declarations to the root element.
                    ns.Add(string.Empty, string.Empty);
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(PlateReaderConfiguration));
                    xmlSerializer.Serialize(stringWriter, this, ns);
                }

                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);

                fileSystem.WriteAllText(configPath, output.ToString());
            }
            catch (Exception)
            {

                // Any failure in serializing or writing returns false; CreateDefaultConfiguration
                // ignores this, so defaults stay in use even when unsaved.
                return false;
            }

            return true;
        }

        static void CreateDefaultConfiguration(IFileSystem fileSystem)
        {
            s_currentConfiguration = new PlateReaderConfiguration();
            s_currentConfiguration.SaveConfiguration(fileSystem);
        }

        static PlateReaderConfiguration LoadConfiguration(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PlateReaderConfiguration));
                    return serializer.Deserialize(reader) as PlateReaderConfiguration;
                } catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
