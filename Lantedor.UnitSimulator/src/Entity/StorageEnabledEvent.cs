/*
 * Describes a storage-enabled event as an XML element named StorageEnabled with a State attribute.
 * The element is created by the supplied document but not appended to it.
 */
using System.Xml;

namespace Lantedor.UnitSimulator.Entity
{
    public class StorageEnabledEvent : IUnitEvent
    {
        public string State { get; set; }

        public StorageEnabledEvent(string state)
        {
            State = state;
        }

        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement newNode = doc.CreateElement("StorageEnabled");
            XmlAttribute newAttribute = doc.CreateAttribute("State");
            newAttribute.Value = State;
            newNode.SetAttributeNode(newAttribute);

            return newNode;
        }
    }
}
