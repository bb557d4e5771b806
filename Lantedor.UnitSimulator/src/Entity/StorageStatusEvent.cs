/*
 * Describes a storage status with an optional reason and renders it as a StorageStatus XML
 * element.
 */
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class StorageStatusEvent : IUnitEvent
    {
        public string Status { get; set; }

        public string Reason { get; set; }

        public StorageStatusEvent(string status, string reason)
        {
            this.Status = status;
            this.Reason = reason;
        }

        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("StorageStatus");

            XmlAttribute statusAttribute;
            XmlAttribute reasonAttribute = null;

            statusAttribute = doc.CreateAttribute("Status");
            statusAttribute.Value = Status;
            // Reason is optional: when it is null or empty, no Reason attribute is created. For
            // example, StorageStatusEvent("ok", "") produces only Status="ok".
            if (!string.IsNullOrEmpty(this.Reason))
            {
                reasonAttribute = doc.CreateAttribute("Reason");
                reasonAttribute.Value = Reason;
            }

            // Status is always attached, and it comes before Reason when Reason is present.
            eventXml.SetAttributeNode(statusAttribute);
            if (reasonAttribute != null)
            {
                eventXml.SetAttributeNode(reasonAttribute);
            }

            return eventXml;
        }
    }
}
