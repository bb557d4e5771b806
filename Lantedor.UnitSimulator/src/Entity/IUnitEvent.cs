/*
 * Contract for events that build their own XML element within a document the caller supplies.
 */
#region USING DIRECTIVES

using System.Xml;

#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public interface IUnitEvent
    {
        XmlElement GetXmlEventDescription(XmlDocument doc);
    }
}
