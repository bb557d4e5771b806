/*
 * Describes one image from a camera feed and its capture details so they can travel through data
 * contract serialization. Only members marked DataMember are serialized, each under the name in
 * its attribute. Timestamp goes out as "TimeStamp", and Image, which has no such attribute, is
 * left out, while ImageSize and ImageChunks are kept. Frame rates are strings, counts are longs,
 * and both boxes (Left/Top/Right/Bottom and the Context edges) are plain ints. Nothing is
 * validated, so readers must cope with null members and unordered edges.
 */
using System;
using System.Collections.Generic;
using Lantedor.Geometry;
using System.Runtime.Serialization;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    /// <summary>
    /// The contract name and namespace fix the wire identity; changing either breaks peers that
    /// expect the current ones.
    /// </summary>
    [DataContract(Name = "ImageFeedInfo", Namespace = "http://www.lantedor.com/QualaZo/2014/03")]
    public class ImageFeedInfo
    {
        #region Constructors

        /// <summary>
        /// Leaves every property at its default, so CustomFields, ThumbnailPoints and the strings
        /// start as null.
        /// </summary>
        public ImageFeedInfo()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Carried as text rather than as a number, so any arithmetic on it needs parsing first.
        /// </summary>
        [DataMember(Name = "AverageFrameRatePerSecond")]
        public string AverageFrameRatePerSecond { get; set; }

        [DataMember(Name = "BestRead")]
        public string BestRead { get; set; }

        [DataMember(Name = "BestReadCount")]
        public long BestReadCount { get; set; }

        [DataMember(Name = "Bottom")]
        public int Bottom { get; set; }

        [DataMember(Name = "CameraName")]
        public string CameraName { get; set; }

        /// <summary>
        /// The Context edges form a second box beside Left, Top, Right and Bottom; nothing checks
        /// that left is below right or top below bottom.
        /// </summary>
        [DataMember(Name = "ContextBottom")]
        public int ContextBottom { get; set; }

        [DataMember(Name = "ContextLeft")]
        public int ContextLeft { get; set; }

        [DataMember(Name = "ContextRight")]
        public int ContextRight { get; set; }

        [DataMember(Name = "ContextTop")]
        public int ContextTop { get; set; }

        /// <summary>
        /// Optional on the wire, so a message without it still deserializes and leaves the
        /// dictionary null.
        /// </summary>
        [DataMember(Name = "CustomFields", IsRequired = false)]
        public Dictionary<string, string> CustomFields { get; set; }

        /// <summary>
        /// Get or sets the type of feed.
        /// </summary>
        [DataMember(Name = "FeedType")]
        public ImageFeedType FeedType { get; set; }

        /// <summary>
        /// Gets or sets the image acquisition frame rate.
        /// </summary>
        [DataMember(Name = "FrameRatePerSecond")]
        public string FrameRatePerSecond { get; set; }

        /// <summary>
        /// Gets or sets the byte encoded image as received from the video source. For a livefeed, 
        /// this would be the raw image as stored on the sharp computer. For a thumbnail it would
        /// be the environmental image supplied from the Barix media-converter.
        /// </summary>
        /// <remarks>The preferred media format is jpeg.</remarks>
        public byte[] Image { get; set; }

        /// <summary>
        /// Gets or sets the amount of chunks the image will be encoded in.
        /// </summary>
        /// <remarks>
        /// This is useful when used in a SOAP context, if the image was encoded
        /// it as base64, it could spend some time displaying on the client side, so
        /// for use displaying live feed, this becomes an interesting alternative. 
        /// </remarks>
        [DataMember(Name = "ImageChunks")]
        public int ImageChunks { get; set; }

        /// <summary>
        /// Gets or sets the total image acquired from since the start
        /// of a live feed.
        /// </summary>
        [DataMember(Name = "ImageCount")]
        public Int64 ImageCount { get; set; }

        /// <summary>
        /// Free text, not checked against the MIME constants in CompressedImageFormat.
        /// </summary>
        [DataMember(Name = "ImageFormat")]
        public string ImageFormat { get; set; }

        /// <summary>
        /// Gets or sets the total size, in bytes.
        /// </summary>
        [DataMember(Name = "ImageSize")]
        public int ImageSize { get; set; }

        [DataMember(Name = "IsLprCamera")]
        public bool IsLprCamera { get; set; }

        [DataMember(Name = "Left")]
        public int Left { get; set; }

        [DataMember(Name = "LprRead")]
        public string LprRead { get; set; }

        [DataMember(Name = "Right")]
        public int Right { get; set; }

        /// <summary>
        /// Gets or sets which camera the image came from.
        /// Specifies where the image was acquired.
        /// </summary>
        [DataMember(Name = "SourceUrl")]
        public string SourceUrl { get; set; }

        /// <summary>
        /// Gets or sets the state of the plate.
        /// </summary>
        [DataMember(Name = "State")]
        public string State { get; set; }

        /// <summary>
        /// Gets or sets the points defining the location of the plate inside the image.
        /// Coordinates in pixels. Valid when FeedType = 'ThumbnailFeed'.
        /// </summary>
        [DataMember(Name = "ThumbnailPoints")]
        public List<Point2D> ThumbnailPoints { get; set; }

        /// <summary>
        /// Gets or sets the time span between the last image acquisition.
        /// This can be used to calculate more accurately the frame rate.
        /// </summary>
        [DataMember(Name = "TimeSpan")]
        public TimeSpan TimeSpan { get; set; }

        /// <summary>
        /// Gets or sets the time of the image acquisition.
        /// </summary>
        [DataMember(Name = "TimeStamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// With no Order set, data contract members are written in alphabetical order of their
        /// names, so where a property sits in the class does not change the wire layout.
        /// </summary>
        [DataMember(Name = "Top")]
        public int Top { get; set; }

        /// <summary>
        /// Gets or sets the quality of the focus.
        /// Higher values warrant better quality. 
        /// The higher the value, the more interest there is in the image capture.
        /// </summary>
        [DataMember(Name = "FocusQuality")]
        public float FocusQuality { get; set; }
        #endregion Properties
    }
}
