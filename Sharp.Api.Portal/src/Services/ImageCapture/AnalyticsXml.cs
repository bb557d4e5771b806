namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services.ImageCapture
{
    using System.Xml.Serialization;

    /// <summary>
    /// Xml schema for the analytics element. This is used for serialization/deserialization of
    /// analytics element.
    /// </summary>
    [XmlRoot(Namespace = "http://platereader.example/QualaZo/Grabbing/2013/22/07", ElementName = "Analytics")]
    public class AnalyticsXml 
    {
        /// <summary>
        /// Analytics key.
        /// </summary>
        [XmlAttribute(AttributeName = "Key")]
        public string Key { get; set; }

        /// <summary>
        /// Analytics value.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }
}
