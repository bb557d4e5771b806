/*
 * Carries one text piece of a split image; Index gives its place in the sequence, and IsLprCamera
 * and ImageCount tag it with the camera kind and image count.
 */
using System.Runtime.Serialization;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class ImageChunk
    {
        [DataMember(Name = "Index")]
        public int Index { get; set; }

        [DataMember(Name = "Chunk")]
        public string Chunk { get; set; }

        [DataMember(Name = "IsLprCamera")]
        public bool IsLprCamera { get; set; }

        [DataMember(Name = "ImageCount")]
        public long ImageCount { get; set; }
    }
}
