using System;
using System.IO;
using System.Xml.Serialization;
using Lantedor.Serialization;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Serializer
{
    /// <summary>
    /// XML (de)serialization of any serializable type, arrays included (the regions of interest
    /// file): the compact form is Lantedor's XmlHelpers one, without declaration.
    /// </summary>
    public static class SerializationHelper
    {
        public static string SerializeToCompactXml(object objectToSerialize, Type type)
        {
            return XmlHelpers.SerializeToCompactXml(objectToSerialize, new XmlSerializer(type));
        }

        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
