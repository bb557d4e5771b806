/*
 * Reports whether a video entity's signal is present or lost, serialized as a VideoSignal XML
 * element with EntityNbr and State attributes.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class VideoSignalEvent : IUnitEvent
    {
        protected Int32 m_entityNbr;

        public Int32 EntityNbr { get; set; }

        protected String m_state;

        public VideoSignalStates State { get; set; }

        public VideoSignalEvent(Int32 entityNbr, VideoSignalStates state)
        {
            EntityNbr = entityNbr;
            State = state;
        }

        /// <summary>
        /// The returned element is owned by doc but not yet inserted into it.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("VideoSignal");

            XmlAttribute entityNbrAttribute = doc.CreateAttribute("EntityNbr");
            entityNbrAttribute.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbrAttribute);

            XmlAttribute stateAttribute = doc.CreateAttribute("State");
            // Only VideoSignalStates.PRESENT gives present; every other enum value is written as
            // lost.
            stateAttribute.Value = (State == VideoSignalStates.PRESENT) ? "present" : "lost";
            eventXml.SetAttributeNode(stateAttribute);

            return eventXml;
        }
    }
}
