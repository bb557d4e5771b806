/*
 * Settings for uploading plate reads to an FTP server: credentials, server address, the XML
 * template with placeholders filled for each read, which images to send, and whether to store and
 * forward. They round-trip through XmlSerializer under a root element named Settings. The
 * constructor supplies the defaults, and XmlSerializer creates the object through that constructor
 * first, so these defaults also fill any element missing from deserialized XML.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot("Settings")]
    /// <summary>
    /// FTP extension settings.
    /// </summary>
    public class FtpExtensionSettings : IExtensionSettings
    {
        /// <summary>
        /// Default template.
        /// </summary>
        public const string DefaultTemplate =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<QualaZo>\r\n  <Plate>#PLATE_READ#</Plate>\r\n  <State>#PLATE_STATE#</State>\r\n  <UTCDate>#DATE_UTC#{yyyy:MM:dd}</UTCDate>\r\n  <UTCTime>#TIME_UTC#{HH:mm:ss}</UTCTime>\r\n  <CameraName>#CAMERA_NAME#</CameraName>\r\n  <SourceName>#SHARP_NAME#</SourceName>\r\n  <ContextImage>#CONTEXT_IMAGE#</ContextImage>\r\n  <PlateImage>#PLATE_IMAGE#</PlateImage>\r\n  <LongitudeX>#LONGITUDE#</LongitudeX>\r\n  <LatitudeY>#LATITUDE#</LatitudeY>\r\n  <Guid>#GUID#</Guid>\r\n</QualaZo>";

        /// <summary>
        /// Gets the default settings.
        /// </summary>
        /// <value>The default.</value>
        public static FtpExtensionSettings Default
        {
            get
            {
                // Returns a new instance on every access, so a caller can change the result
                // without affecting anyone else's defaults.
                return new FtpExtensionSettings();
            }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>        
        [XmlElement("Password")]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the server URI.
        /// </summary>
        /// <value>The server URI.</value>
        [XmlElement("Server")]
        public string Server { get; set; }

        /// <summary>
        /// XmlIgnore keeps this derived value out of the stored XML.
        /// </summary>
        [XmlIgnore]
        public string StandardizedUriStr
        {
            get
            {
                string uri = Server.StartsWith("ftp://") ? Server : "ftp://" + Server;
                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }

                return uri;
            }
        }
        
        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>The template.</value>
        [XmlElement("Template")]
        public string Template { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to upload context images.
        /// </summary>
        /// <value><c>true</c> if [upload context images]; otherwise, <c>false</c>.</value>
        [XmlElement("UploadContextImages")]
        public bool UploadContextImages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to upload LPR images.
        /// </summary>
        /// <value><c>true</c> if [upload LPR images]; otherwise, <c>false</c>.</value>
        [XmlElement("UploadLprImages")]
        public bool UploadLprImages { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        [XmlElement("Username")]
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use store and forward.
        /// </summary>
        /// <value><c>true</c> if [use store and forward]; otherwise, <c>false</c>.</value>
        [XmlElement("UseStoreAndForward")]
        [DefaultValue(true)]
        public bool UseStoreAndForward { get; set; }

        /// <summary>
        /// A simple constructor.
        /// </summary>
        public FtpExtensionSettings()
        {
            // Server starts empty rather than null, which lets StandardizedUriStr be read on a
            // fresh instance; both image uploads and store and forward start enabled.
            Template = DefaultTemplate;
            Password = "anonymous@reader.example";
            Server = string.Empty;
            UploadContextImages = true;
            UploadLprImages = true;
            Username = "anonymous";
            UseStoreAndForward = true;
        }
        
        /// <summary>
        /// Deserializes the FTP extension settings.
        /// </summary>
        /// <returns>FTP extension settings.</returns>
        public static FtpExtensionSettings Deserialize(string xml)
        {
            // Null or empty XML yields a fresh default instance instead of a parse error.
            if (string.IsNullOrEmpty(xml))
            {
                return Default;
            }

            using (var stringreader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(FtpExtensionSettings));
                // The as cast gives null rather than throwing if the result is not an
                // FtpExtensionSettings; malformed XML makes the serializer throw
                // InvalidOperationException.
                return serializer.Deserialize(stringreader) as FtpExtensionSettings;
            }
        }

        /// <summary>
        /// Serializes the FTP extension settings.
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            // Writes XML with a Settings root that Deserialize reads back. The declaration names
            // utf-16, the encoding StringWriter reports. Because of DefaultValue(true),
            // UseStoreAndForward is written only when it is false.
            var serializer = new XmlSerializer(typeof(FtpExtensionSettings));
            var xml = new StringBuilder();
            using (var stringwriter = new StringWriter(xml))
            {
                serializer.Serialize(stringwriter, this);
            }

            return xml.ToString();
        }
    }
}
