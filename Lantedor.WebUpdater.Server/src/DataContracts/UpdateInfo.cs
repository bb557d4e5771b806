/*
 * Describes one application update as an application type plus a version string. DataContract, XML
 * and Json.NET serializers all use the same member names, and Json.NET writes Application as its
 * enum name instead of a number. An entry counts as valid only when its version is non-empty.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Enumerations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lantedor.WebUpdater.DataContracts
{
    [DataContract(Namespace = "http://www.lantedor.com/QualaZo/2014/01/", Name = "UpdateInfo")]
    [XmlRoot(Namespace = "http://www.lantedor.com/QualaZo/2014/01", ElementName = "UpdateInfo")]
    public sealed class UpdateInfo
    {
        [DataMember(Name = "Application")]
        [XmlAttribute(AttributeName = "Application")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ApplicationType Application { get; set; }

        [DataMember(Name = "Version")]
        [XmlElement("Version")]
        public string Version { get; set; }

        public UpdateInfo()
        {
        }

        public UpdateInfo(ApplicationType applicationType, string version)
        {
            Application = applicationType;
            Version = version;
        }

        public static UpdateInfo BuildEmptyUpdateInfo(ApplicationType applicationType)
        {
            // The empty Version makes IsValid return false for this entry.
            return new UpdateInfo(applicationType, string.Empty);
        }

        /// <summary>
        /// Check if this update info is a valid one
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Version);
        }
    }
}
