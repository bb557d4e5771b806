/*
 * Base class whose catch-all members let XmlSerializer keep unknown elements and attributes when
 * reading and write them back again on serialization.
 */
namespace Lantedor.Serialization
{
    using System.Xml;
    using System.Xml.Serialization;

    public abstract class CompatibilityXmlSerializable : ICompatibilityXmlSerializable
    {
        [XmlAnyElement]
        public XmlElement[] CompatibilityElements { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] CompatibilityAttributes { get; set; }
    }
}
