/*
 * Represents an audio alarm raised on one audio input. It renders the alarm as an empty AudioAlarm
 * XML element whose EntityNbr attribute holds that input's number.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class AudioAlarmEvent : IUnitEvent
    {
        //[0] : Entity member (Audio input)
        public Int32 EntityNbr { get; set; }

        public AudioAlarmEvent(Int32 entityNbr)
        {
            EntityNbr = entityNbr;
        }

        /// <summary>
        /// Creates the element through doc, so it belongs to that document but is not attached to
        /// it; the caller must append it.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("AudioAlarm");

            XmlAttribute entityNbrAttribute = doc.CreateAttribute("EntityNbr");
            entityNbrAttribute.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbrAttribute);

            return eventXml;
        }
    }
}
