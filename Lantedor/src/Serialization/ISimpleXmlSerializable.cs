/*
 * Marks a class that the XmlSerializer-based helpers (XmlHelpers.Serialize, Clone) handle.
 */
namespace Lantedor.Serialization
{
    public interface ISimpleXmlSerializable
    {
    }
}
