using System.Xml;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Events
{
    /// <summary>
    /// An event of the unit sent on its event streams.
    /// </summary>
    internal interface IUnitEvent
    {
        XmlElement Describe(XmlDocument doc);
    }
}
