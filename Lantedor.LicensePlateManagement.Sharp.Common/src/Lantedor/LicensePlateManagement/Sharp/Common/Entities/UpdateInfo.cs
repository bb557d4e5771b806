/*
 * Names an application and the version available for it, serializable both by XmlSerializer and
 * through data contracts under the same root name and namespace. In XML, Application is written as
 * an attribute and Version as a child element.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    [XmlRoot("UpdateInfo", Namespace = "http://www.lantedor.com/QualaZo/2014/01")]
    [DataContract(Name = "UpdateInfo", Namespace = "http://www.lantedor.com/QualaZo/2014/01")]
    public sealed class UpdateInfo
    {
        [DataMember(Name = "Application")]
        [XmlAttribute("Application")]
        public ApplicationType Application { get; set; }

        [DataMember(Name = "Version")]
        [XmlElement("Version")]
        public string Version { get; set; }
    }
}
