using Size = System.Drawing.Size;
using System;
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary> Resize Parameters. </summary>
    [DataContract]
    public class ImageResizeParameters
    {
        /// <summary>
        /// Gets or sets the colour format of the image.
        /// </summary>
        /// <value>
        /// The colour format of the image.
        /// </value>
        [DataMember]
        public PlateReaderServiceRawImage.ColourFormatType ColourFormat { get; set; }

        /// <summary> Gets the maximum size of the image.</summary>
        /// <value>
        /// The maximum size.
        /// </value>
        [DataMember]
        public Size MaxSize { get; set; }

        /// <summary>
        /// Gets the timestamp of the image.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        [DataMember]
        public DateTime Timestamp { get; set; }
    }
}
