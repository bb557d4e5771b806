/*
 * Extends ISimpleXmlSerializable with two settable properties that hold arrays of XmlElement and
 * XmlAttribute nodes.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Lantedor.Serialization
{
    public interface ICompatibilityXmlSerializable : ISimpleXmlSerializable
    {
        XmlElement[] CompatibilityElements
        {
            get;
            set;
        }

        XmlAttribute[] CompatibilityAttributes
        {
            get;
            set;
        }
    }
}
