/*
 * Settings for posting plate reads to an HTTP server: output format, credentials and salt,
 * certificate-error handling, which images to send, plate number privacy, and store and forward.
 * The class round-trips through XmlSerializer under a Settings root. It is also a data contract,
 * so each DataMember property takes part in DataContractSerializer output. The constructor
 * provides the defaults that missing XML elements fall back to.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// HTTP Extension settings.
    /// </summary>
    [XmlRoot("Settings")]
    [DataContract]
    public class HttpExtensionSettings : IExtensionSettings
    {
        /// <summary>
        /// JSON output format.
        /// </summary>
        public const string JsonFormat = "JSON";

        /// <summary>
        /// Gets default settings.
        /// </summary>
        /// <value>Default settings.</value>
        public static HttpExtensionSettings Default
        {
            get
            {
                // Returns a new instance on each access, so callers may change it freely.
                return new HttpExtensionSettings();
            }
        }

        /// <summary>
        /// Gets or sets the format.
        /// </summary>
        /// <value>The format.</value>
        [XmlElement("Format")]
        [DataMember]
        public string Format { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to ignore certificate error.
        /// </summary>
        /// <value><c>true</c> if [ignore certificate error]; otherwise, <c>false</c>.</value>
        [XmlElement("IgnoreCertificateError")]
        [DataMember]
        public bool IgnoreCertificateError { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        [XmlElement("Password")]
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the salt.
        /// </summary>
        /// <value>The salt.</value>
        [XmlElement("Salt")]
        [DataMember]
        public string Salt { get; set; }

        /// <summary>
        /// Gets or sets the server URI.
        /// </summary>
        /// <value>The server URI.</value>
        [XmlElement("Server")]
        [DataMember]
        public string Server { get; set; }

        /// <summary>
        /// With XmlIgnore and no DataMember attribute, this derived value is left out of both XML
        /// and data contract output.
        /// </summary>
        [XmlIgnore]
        public string StandardizedUriStr
        {
            get
            {
                string uri = Server.StartsWith("http://") || Server.StartsWith("https://") ? Server : "http://" + Server;
                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }

                return uri;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to upload Context images.
        /// </summary>
        /// <value><c>true</c> if [upload Context images]; otherwise, <c>false</c>.</value>
        [XmlElement("UploadContextImages")]
        [DataMember]
        public bool UploadContextImages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to upload LPR images.
        /// </summary>
        /// <value><c>true</c> if [upload LPR images]; otherwise, <c>false</c>.</value>
        [XmlElement("UploadLprImages")]
        [DataMember]
        public bool UploadLprImages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use plate number privacy.
        /// </summary>
        [XmlElement("UsePlateNumberPrivacy")]
        [DataMember]
        public bool UsePlateNumberPrivacy { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        [XmlElement("Username")]
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use store and forward.
        /// </summary>
        /// <value><c>true</c> if [use store and forward]; otherwise, <c>false</c>.</value>
        [XmlElement("UseStoreAndForward")]
        [DefaultValue(true)]
        [DataMember]
        public bool UseStoreAndForward { get; set; }

        /// <summary>
        /// A simple constructor.
        /// </summary>
        public HttpExtensionSettings()
        {
            // Format starts as "JSON", so IsJson is true for a fresh instance; certificate errors
            // are not ignored by default.
            Format = JsonFormat;
            IgnoreCertificateError = false;
            Password = "anonymous@reader.example";
            Server = string.Empty;
            UploadContextImages = true;
            UploadLprImages = true;
            Username = "anonymous";
            UseStoreAndForward = true;
        }       
       
        /// <summary>
        /// Deserializes the specified XML.
        /// </summary>
        /// <returns></returns>
        public static HttpExtensionSettings Deserialize(string xml)
        {
            // Null or empty XML gives the default settings instead of a parse error.
            if (string.IsNullOrEmpty(xml))
            {
                return Default;
            }

            using (var stringreader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(HttpExtensionSettings));
                // The as cast gives null rather than throwing on a type mismatch; malformed XML
                // throws InvalidOperationException.
                return serializer.Deserialize(stringreader) as HttpExtensionSettings;
            }
        }

        /// <summary>
        /// Determines whether this instance has Json format.
        /// </summary>
        /// <returns><c>true</c> if this instance has json format; otherwise, <c>false</c>.</returns>
        public bool IsJson()
        {
            // The comparison is case-insensitive, so "json" and "Json" also count. Format must not
            // be null, because Equals is called on it.
            return Format.Equals(JsonFormat, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Serializes this instance.
        /// </summary>
        public string Serialize()
        {
            // Writes XML with a Settings root that Deserialize reads back. Because of
            // DefaultValue(true), UseStoreAndForward is omitted when true, and the constructor
            // restores true when it is read back.
            var serializer = new XmlSerializer(typeof(HttpExtensionSettings));
            var xml = new StringBuilder();
            using (var stringwriter = new StringWriter(xml))
            {
                serializer.Serialize(stringwriter, this);
            }

            return xml.ToString();
        }
    }
}
