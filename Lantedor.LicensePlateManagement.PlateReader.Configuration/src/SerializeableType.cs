/*
 * Defines XML wrappers: a Guid key and a string value with lower-case element names, and a generic
 * pair written as key and value elements.
 */
using System;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public class MyKey
    {
        [XmlElement(ElementName = "guid")]
        public System.Guid Guid { get; set; }
    }

    public class MyValue
    {
        [XmlElement(ElementName = "string")]
        public string String { get; set; }
    }

    public class SerializeableKeyValue<T1,T2>
    {
        [XmlElement(ElementName = "key")]
        public T1 Key { get; set; }

        [XmlElement(ElementName = "value")]
        public T2 Value { get; set; }
    }
    
}
