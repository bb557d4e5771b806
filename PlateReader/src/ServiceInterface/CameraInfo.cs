/*
 * Data contract carrying a camera's width, height and name, and whether it supports a region of
 * interest.
 */
using System.Runtime.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.ServiceInterface
{
    [DataContract]
    public class CameraInfo
    {
        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool SupportsRegionOfInterest { get; set; }
    }
}
