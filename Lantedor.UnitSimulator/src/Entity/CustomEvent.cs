/*
 * Holds a free-form unit event made of an entity type, an entity number, an event type and a
 * value, all fixed at construction. It turns the event into a CustomEvent XML element with one
 * attribute per field.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class CustomEvent : IUnitEvent
    {
        //[1] : Entity type
        public String EntityType { get; private set; }

        //[2] : Entity member
        public Int32 EntityNbr { get; private set; }

        //[3] : Event type
        public String Type { get; private set; }

        //[4] : Event additional information
        public String Value { get; private set; }

        public CustomEvent(String entityType, Int32 entityNbr, String type, String value)
        {
            EntityType = entityType;
            EntityNbr = entityNbr;
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Adds the EntityType, EntityNbr, Type and Value attributes in that order. The strings are
        /// written as given, and EntityNbr is formatted with Int32.ToString. The element is created
        /// by doc but left unattached for the caller to insert.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("CustomEvent");

            XmlAttribute entityType = doc.CreateAttribute("EntityType");
            entityType.Value = EntityType;
            eventXml.SetAttributeNode(entityType);

            XmlAttribute entityNbr = doc.CreateAttribute("EntityNbr");
            entityNbr.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbr);

            XmlAttribute type = doc.CreateAttribute("Type");
            type.Value = Type;
            eventXml.SetAttributeNode(type);

            XmlAttribute value = doc.CreateAttribute("Value");
            value.Value = Value;
            eventXml.SetAttributeNode(value);

            return eventXml;
        }
    }
}
