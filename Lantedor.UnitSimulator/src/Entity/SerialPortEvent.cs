/*
 * Carries a state string reported for one serial port entity and serializes it as a
 * SerialPortEvent XML element with EntityNbr and State attributes.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class SerialPortEvent : IUnitEvent
    {
        protected Int32 m_entityNbr;

        public Int32 EntityNbr { get; set; }

        protected String m_state;

        public String State { get; set; }

        public SerialPortEvent(Int32 entityNbr, String state)
        {
            EntityNbr = entityNbr;
            State = state;
        }

        /// <summary>
        /// The element belongs to doc but is left for the caller to append.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("SerialPortEvent");

            XmlAttribute entityNbrAttribute = doc.CreateAttribute("EntityNbr");
            entityNbrAttribute.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbrAttribute);

            // State is copied verbatim, with no mapping or validation of its text, unlike the
            // events whose state is an enum.
            XmlAttribute stateAttribute = doc.CreateAttribute("State");
            stateAttribute.Value = State;
            eventXml.SetAttributeNode(stateAttribute);

            return eventXml;
        }
    }
}
