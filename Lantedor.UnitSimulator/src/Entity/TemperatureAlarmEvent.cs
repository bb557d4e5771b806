/*
 * Represents a temperature alarm that carries no data. Its XML form is a bare TemperatureAlarm
 * element, created by doc and not attached to it.
 */
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class TemperatureAlarmEvent : IUnitEvent
    {
        public TemperatureAlarmEvent()
        {
        }

        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("TemperatureAlarm");
            return eventXml;
        }
    }
}
