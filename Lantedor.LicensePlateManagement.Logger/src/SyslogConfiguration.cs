/*
 * Keeps the syslog settings (an enabled flag, a free-text protocol and a server) and moves them
 * between memory and XML with XmlSerializer. Save serializes the instance and writes the same text
 * first to the backup file, then to the main file, both one directory above the application base
 * directory. Load reads the main file and falls back to the backup only when the main file is
 * absent, cannot be read or cannot be parsed. When neither file exists, Load returns the defaults.
 * Deserialize turns any parse failure into the default settings instead of throwing.
 */
namespace Lantedor.LicensePlateManagement.Logger
{
    using System;
    using System.Globalization;
    using System.IO;
    using QualaZo.Common.Utilities.Files;
    using System.Text;
    using System.Xml.Serialization;

    /// <summary>
    /// Syslog configuration
    /// </summary>
    public class SyslogConfiguration
    {
        #region SyslogConfiguration fields
        /// <summary>
        /// This is appended to the full main path, so the backup of Logger.config is
        /// Logger.config.BAK in the same directory.
        /// </summary>
        public const string DefaultBackupFileExtension = ".BAK";
        public const string DefaultFileName = "Logger.config";
        #endregion

        #region Class properties
        /// <summary>
        /// Return the default syslog configuration.
        /// </summary>
        public static SyslogConfiguration Default
        {
            get
            {
                // Each call builds a fresh instance, so a caller may change the returned defaults
                // without affecting later calls.
                return new SyslogConfiguration
                {
                    NetworkProtocol = "UDP"
                };
            }
        }

        /// <summary>
        /// Gets the parent directory of the current application directory. This is needed to load/save Syslog configuration.
        /// </summary>
        private static string ConfigFileDirectory { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..");} }
        
        /// <summary>
        /// Gets or sets a bool value that indicate if syslog is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the network protocol (TCP, UDP).
        /// It's a string instead of an enum as it's an user 
        /// input and somebody could do an error someday.
        /// This way, it will be validated in another place and
        /// doesn't lead to an exception at load/save.
        /// </summary>
        public string NetworkProtocol { get; set; }

        /// <summary>
        /// Gets or sets the Url of the syslog server to which the client is sending the syslog messages.
        /// </summary>
        public string Server { get; set; }
        #endregion

        #region Instance constructor
        /// <summary>
        /// Initializes a syslog configuration
        /// </summary>
        public SyslogConfiguration()
        {
            // XmlSerializer creates objects through this constructor and then sets only the
            // elements found in the XML, so these values also fill in elements missing from a
            // saved file.
            this.NetworkProtocol = "UDP";
            this.Server = string.Empty;
        }

        #endregion

        /// <summary>
        /// Deserialize the syslog configuration from an XML string.
        /// In case of an error during the reconstruction from the string, 
        /// the default syslog configuration is returned instead.
        /// </summary>
        /// <param name="xml">the deserialized data string to load the configuration from</param>
        /// <returns>the parsed SyslogConfiguration from the provided string</returns>
        public static SyslogConfiguration Deserialize(string xml)
        {
            try
            {
                // A null string makes the StringReader constructor throw, which lands in the catch
                // below and yields the defaults.
                return Parse(xml);
            }
            catch (Exception)
            {
                // Every exception is swallowed here, so malformed XML yields the defaults.
                return SyslogConfiguration.Default;
            }
        }

        private static SyslogConfiguration Parse(string xml)
        {
            using (StringReader stringReader = new StringReader(xml))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SyslogConfiguration));
                return serializer.Deserialize(stringReader) as SyslogConfiguration;
            }
        }

        /// <summary>
        /// Load the syslog configuration from an XML file. If neither the XML file nor its backup exists, a default configuration is returned.
        /// </summary>
        /// <returns>syslog configuration</returns>
        /// <exception cref="FileNotFoundException">If the backup configuration file could not be read</exception>
        public static SyslogConfiguration Load()
        {
            // The path is not normalized: with a base directory of C:\App\bin\ it becomes
            // C:\App\bin\..\Logger.config, which the file system resolves to C:\App\Logger.config.
            string configPath = Path.Combine(ConfigFileDirectory, DefaultFileName);
            string backupConfigPath = configPath + DefaultBackupFileExtension;
            if (File.Exists(configPath))
            {
                try
                {
                    // Load the serialized string from the XML file
                    string serializedXml = File.ReadAllText(configPath);
                    // Parse throws on malformed XML, where Deserialize would give the defaults.
                    return Parse(serializedXml);
                }
                catch
                {
                    // Silently fall back to the opening of the backup file...
                }
            }

            // Reached when the main file is absent or reading or parsing it threw, for example
            // because it is locked, access is denied or its XML is malformed.
            if (File.Exists(backupConfigPath))
            {
                try
                {
                    // Load the serialized string from the XML file
                    string serializedXml = File.ReadAllText(backupConfigPath);
                    return Deserialize(serializedXml);
                }
                catch (Exception exception)
                {
                    // Only a failed read of the backup can reach this handler, since Deserialize
                    // never throws; the original error is kept as the inner exception.
                    throw new FileNotFoundException(string.Format(
                        CultureInfo.CurrentCulture,
                        "Logger configuration file '{0}' and its backup are not in the expected format.",
                        configPath),
                        exception);
                }
            }

            // With neither file present, nothing is created on disk; the defaults persist only
            // once Save is called.
            return SyslogConfiguration.Default;
        }

        /// <summary>
        /// Save the syslog configuration to the configuration file and its backup.
        /// The backup file is written first, then the configuration file.
        /// </summary>
        /// <exception cref="Exception">If any configuration file could not be written.</exception>
        public void Save()
        {
            // Serialization runs before any file is touched, so a serialization error leaves both
            // files as they were.
            string serializedXml = this.Serialize();
            SyslogConfiguration.Save(serializedXml);
        }

        /// <summary>
        /// Serializes the configuration to XML.
        /// </summary>
        public string Serialize()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SyslogConfiguration));
            StringBuilder builder = new StringBuilder();
            // StringWriter reports UTF-16, so the XML declaration in the result names that
            // encoding.
            using (StringWriter writer = new StringWriter(builder))
            {
                serializer.Serialize(writer, this);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Saves the serialized syslog configuration to the backup file and the configuration file.
        /// </summary>
        /// <param name="serializedXml">the serialized configuration to write</param>
        /// <exception cref="Exception">If any configuration file could not be written.</exception>
        private static void Save(string serializedXml)
        {
            string configPath = Path.Combine(ConfigFileDirectory, DefaultFileName);
            string backupConfigPath = configPath + DefaultBackupFileExtension;

            try
            {
                // The backup is written first so that, if the main write below fails, a complete
                // copy of the new settings already exists on disk.
                FileDirect.WriteAllText(backupConfigPath, serializedXml);
            }
            catch (Exception e)
            {
                // A backup failure stops the method here and leaves the main file unchanged; the
                // message names the backup path.
                throw new Exception(string.Format(CultureInfo.CurrentCulture, "Cannot write to the logger configuration file '{0}'.", backupConfigPath), e);
            }

            try
            {
                FileDirect.WriteAllText(configPath, serializedXml);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, "Cannot write to the logger configuration file '{0}'.", configPath), e);
            }
        }
    }
}
