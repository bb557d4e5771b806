/*
 * Models a change on a numbered input pin and serializes it as an InputPin XML element whose State
 * attribute reads open or close.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class InputPinEvent : IUnitEvent
    {
        protected Int32 m_entityNbr;

        public Int32 EntityNbr
        {
            get { return m_entityNbr; }
            set { m_entityNbr = value; }
        }

        protected InputPinState m_state;

        public InputPinState State
        {
            get { return m_state; }
            set { m_state = value; }
        }

        public InputPinEvent(Int32 entityNbr, InputPinState state)
        {
            m_entityNbr = entityNbr;
            m_state = state;
        }

        /// <summary>
        /// The returned element is owned by doc but is not appended to it.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("InputPin");

            XmlAttribute entityNbr = doc.CreateAttribute("EntityNbr");
            entityNbr.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbr);

            XmlAttribute state = doc.CreateAttribute("State");

            // Only the open and close states map to text. Any other InputPinState still adds a
            // State attribute to the element, but no value is assigned to that attribute.
            switch (State)
            {
                case InputPinState.INPUT_PIN_OPEN:
                    state.Value = "open";
                    break;
                case InputPinState.INPUT_PIN_CLOSE:
                    state.Value = "close";
                    break;
                default:
                    break;
            }

            eventXml.SetAttributeNode(state);

            return eventXml;
        }
    }
}
