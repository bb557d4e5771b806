using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// The settings of the upload to cloud extension, as the XML of its extension settings (Settings root):
    /// the hub host name that overrides the default one, what is sent (best reads, a sample of each lane
    /// every TimeSpanBetweenUploads, or both) and the least time between two uploads.
    /// </summary>
    [XmlRoot("Settings")]
    public class UploadToCloudExtensionSettings
    {
        public enum ModeEnum
        {
            BestReads,
            TimeSpanBetweenUploads,
            Both
        }

        public static UploadToCloudExtensionSettings Default => new UploadToCloudExtensionSettings();

        [XmlElement("HostNameOverride")]
        public string HostNameOverride { get; set; }

        [XmlElement("Mode")]
        public ModeEnum Mode { get; set; } = ModeEnum.BestReads;

        [XmlIgnore]
        public TimeSpan TimeSpanBetweenUploads { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// <see cref="TimeSpanBetweenUploads"/> in its XML form (xs:duration, e.g. PT1M).
        /// </summary>
        [XmlElement("TimeSpanBetweenUploads")]
        public string TimeSpanBetweenUploadsXml
        {
            get => XmlConvert.ToString(TimeSpanBetweenUploads);
            set => TimeSpanBetweenUploads = XmlConvert.ToTimeSpan(value);
        }

        public static UploadToCloudExtensionSettings Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (UploadToCloudExtensionSettings)new XmlSerializer(typeof(UploadToCloudExtensionSettings)).Deserialize(reader);
            }
        }
    }
}
