using System.Text;
using System.Xml.Serialization;
using System.IO;


namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot(ElementName = "Settings")]
    public class PatrollerExtensionSettings : IExtensionSettings
    {
        #region Members

        /// <summary>
        /// Gets or sets the discovery port.
        /// </summary>
        [XmlElement("DiscoveryPort")]
        public int DiscoveryPort { get; set; }

        #endregion

        #region Default settings

        /// <summary>
        /// The default port for discovery.
        /// </summary>
        public const int DefaultDiscoveryPort = 5000;

        /// <summary>
        /// Gets the default unit settings.
        /// </summary>
        public static PatrollerExtensionSettings Default => new PatrollerExtensionSettings();

        #endregion

        public PatrollerExtensionSettings()
        {
            DiscoveryPort = DefaultDiscoveryPort;
        }

        #region Serialization

        /// <summary>
        /// Creates PatrollerExtensionSettings from serialized XML.
        /// </summary>
        /// <param name="xml">XML serialized PatrollerExtensionSettings.</param>
        /// <returns>PatrollerExtensionSettings deserialized from given XML.</returns>
        public static PatrollerExtensionSettings Deserialize(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return Default;
            }

            using (StringReader reader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(PatrollerExtensionSettings));
                return serializer.Deserialize(reader) as PatrollerExtensionSettings;
            }
        }

        /// <summary>
        /// Returns serialize XML representation of this instance.
        /// </summary>
        /// <returns>Serialized XML of PatrollerExtensionSettings</returns>
        public string Serialize()
        {
            var serializer = new XmlSerializer(typeof(PatrollerExtensionSettings));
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
