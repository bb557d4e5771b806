using System.Text;
using System.Xml.Serialization;
using System.IO;


namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot(ElementName = "Settings")]
    public class SecurityCenterExtensionSettings : IExtensionSettings
    {
        #region Members

        /// <summary>
        /// Gets or sets a value indicating whether the extension should connect to the server.
        /// </summary>
        [XmlElement("ConnectToServer")]
        public bool ConnectToServer { get; set; }

        /// <summary>
        /// Gets or sets the servers.
        /// </summary>
        /// <value>The servers.</value>
        [XmlElement("Server")]
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        [XmlElement("Port")]
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the discovery port.
        /// </summary>
        [XmlElement("DiscoveryPort")]
        public int DiscoveryPort { get; set; }

        /// <summary>
        /// Gets or sets the control port.
        /// </summary>
        [XmlElement("ControlPort")]
        public int ControlPort { get; set; }

        /// <summary>
        /// Gets or sets the unused provider port. This option is deprecated. Use ControlPort instead.
        /// </summary>
        [XmlElement("ProviderPort")]
        [System.Obsolete]
        public int ProviderPort { get; set; }

        #endregion

        #region Default settings

        /// <summary>
        /// The default port for security center.
        /// </summary>
        public const int DefaultSecurityCenterPort = 8731;

        /// <summary>
        /// The default port for discovery.
        /// </summary>
        public const int DefaultDiscoveryPort = 5000;

        /// <summary>
        /// Default control port.
        /// </summary>
        public const int DefaultControlPort = 8001;


        /// <summary>
        /// Gets the default unit settings.
        /// </summary>
        public static SecurityCenterExtensionSettings Default => new SecurityCenterExtensionSettings();

        #endregion

        public SecurityCenterExtensionSettings()
        {
            Port = DefaultSecurityCenterPort;
            DiscoveryPort = DefaultDiscoveryPort;
            ControlPort = DefaultControlPort;
            Server = "127.0.0.1";
            ConnectToServer = false;
        }

        #region Serialization

        /// <summary>
        /// Creates SecurityCenterExtensionSettings from serialized XML.
        /// </summary>
        /// <param name="xml">XML serialized SecurityCenterExtensionSettings.</param>
        /// <returns>SecurityCenterExtensionSettings deserialized from given XML.</returns>
        public static SecurityCenterExtensionSettings Deserialize(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return Default;
            }

            using (StringReader reader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(SecurityCenterExtensionSettings));
                // Ignore unknown xml nodes
                serializer.UnknownElement += (sender, args) => { };

                return serializer.Deserialize(reader) as SecurityCenterExtensionSettings;
            }
        }

        /// <summary>
        /// Returns serialize XML representation of this instance.
        /// </summary>
        /// <returns>Serialized XML of SecurityCenterExtensionSettings</returns>
        public string Serialize()
        {
            var serializer = new XmlSerializer(typeof(SecurityCenterExtensionSettings));
            var stringBuilder = new StringBuilder();
            using (TextWriter writer = new StringWriter(stringBuilder))
            {
                serializer.Serialize(writer, this);
            }

            return stringBuilder.ToString();
        }

        #endregion
    }

}
