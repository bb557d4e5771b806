/*
 * Holds a video analytics result for one video window, with an algorithm type and an event value
 * fixed at construction. It emits the result as a VideoAnalyticsEvent XML element.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class VideoInputAnalyticsEvent : IUnitEvent
    {
        //[0] : Video window number
        public Int32 EntityNbr { get; private set; }

        //[1] : Algorithm type
        public String Type { get; private set; }

        //[2] : Event value
        public String Value { get; private set; }

        public VideoInputAnalyticsEvent(Int32 entityNbr, String type, String value)
        {
            EntityNbr = entityNbr;
            Type = type;
            Value = value;
        }

        /// <summary>
        /// The element is named VideoAnalyticsEvent rather than after the class. Its attributes
        /// follow in the order EntityNbr, Type, Value, and both strings are written unchanged.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("VideoAnalyticsEvent");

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
