using System;
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// A contract defining a tire raw image.
    /// </summary>
    [DataContract(Name = "A")]
    public class TireRawImage
    {
        /// <summary>
        /// Gets or sets the name of the camera used to acquire this image.
        /// </summary>
        [DataMember(Name = "H")]
        public string CameraName { get; set; }

        /// <summary>
        /// Gets or sets the image data.
        /// </summary>
        [DataMember(Name = "A")]
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the image height.
        /// </summary>
        [DataMember(Name = "F")]
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets whether the image is based on a color sensor.
        /// </summary>
        [DataMember(Name = "C")]
        public bool IsColour { get; set; }

        /// <summary>
        /// Gets or sets whether the image data is compressed.
        /// </summary>
        [DataMember(Name = "D")]
        public bool IsCompressed { get; set; }

        /// <summary>
        /// Gets or sets the stride of the image data.
        /// </summary>
        [DataMember(Name = "G")]
        public int Stride { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the image.
        /// </summary>
        [DataMember(Name = "B")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the image width.
        /// </summary>
        [DataMember(Name = "E")]
        public int Width { get; set; }
    }
}
