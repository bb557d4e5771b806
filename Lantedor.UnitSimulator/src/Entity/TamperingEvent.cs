/*
 * Signals tampering on one input entity and serializes it as a Tampering XML element that carries
 * only an EntityNbr attribute.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class TamperingEvent : IUnitEvent
    {
        // [0] : Input entity member
        public Int32 EntityNbr { get; set; }

        public TamperingEvent(Int32 entityNbr)
        {
            EntityNbr = entityNbr;
        }

        /// <summary>
        /// The element is created through doc and returned unattached; the caller places it.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("Tampering");

            XmlAttribute entityNbrAttribute = doc.CreateAttribute("EntityNbr");
            entityNbrAttribute.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbrAttribute);

            return eventXml;
        }
    }
}
