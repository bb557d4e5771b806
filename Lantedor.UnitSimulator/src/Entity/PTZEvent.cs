/*
 * Records a pan-tilt-zoom position of one camera entity, set once in the constructor. It emits
 * that position as a PTZEvent XML element with EntityNbr, Pan, Tilt and Zoom attributes.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class PTZEvent : IUnitEvent
    {
        public UInt32 EntityNbr { get; private set; }
        public Double Pan { get; private set; }
        public Double Tilt { get; private set; }
        public Int32 Zoom { get; private set; }

        public PTZEvent(UInt32 entityNbr, Double pan, Double tilt, Int32 zoom)
        {
            EntityNbr = entityNbr;
            Pan = pan;
            Tilt = tilt;
            Zoom = zoom;
        }

        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("PTZEvent");

            XmlAttribute entityNbrAttribute = doc.CreateAttribute("EntityNbr");
            entityNbrAttribute.Value = EntityNbr.ToString();

            // Double.ToString without a format provider uses the current thread culture, so the
            // decimal separator in Pan and Tilt follows that culture; for example, 12.5 may appear
            // as 12,5.
            XmlAttribute panAttribute = doc.CreateAttribute("Pan");
            panAttribute.Value = Pan.ToString();

            XmlAttribute tiltAttribute = doc.CreateAttribute("Tilt");
            tiltAttribute.Value = Tilt.ToString();

            XmlAttribute zoomAttribute = doc.CreateAttribute("Zoom");
            zoomAttribute.Value = Zoom.ToString();

            // The four attributes are attached only after all their values are set, in this order.
            eventXml.SetAttributeNode(entityNbrAttribute);
            eventXml.SetAttributeNode(panAttribute);
            eventXml.SetAttributeNode(tiltAttribute);
            eventXml.SetAttributeNode(zoomAttribute);

            return eventXml;
        }
    }
}
