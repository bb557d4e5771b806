namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services.ImageCapture
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Sharp.Common.Entities;
    using Lantedor.Geometry;

    /// <summary>
    /// Xml schema for the ImageInfo element. This is used for serialization/deserialization of
    /// image information.
    /// </summary>
    [XmlRoot(Namespace = "http://platereader.example/QualaZo/Grabbing/2013/22/07", ElementName = "ImageInfo")]
    public sealed class ImageInfoXml
    {
        /// <summary>
        /// Additional analytics of the image.
        /// </summary>
        [XmlArray(ElementName = "AnalyticsCollection")]
        [XmlArrayItem(ElementName = "Analytics", Type = typeof(AnalyticsXml))]
        public List<AnalyticsXml> Analytics { get; set; }

        /// <summary>
        /// Plate number of the image.
        /// </summary>
        [XmlElement(ElementName = "Read")]
        public string PlateNumber { get; set; }

        /// <summary>
        /// Plate state of the image.
        /// </summary>
        [XmlElement(ElementName = "PlateState")]
        public string PlateState { get; set; }

        /// <summary>
        /// Points representing the read area of the image.
        /// </summary>
        [XmlArray(ElementName = "ThumbnailPoints")]
        [XmlArrayItem(ElementName = "Point", Type = typeof(Point2D))]
        public List<Point2D> ThumbnailPoints { get; set; }

        /// <summary>
        /// Timespan value of the image.
        /// </summary>
        [XmlElement(ElementName = "Timespan")]
        public long Timespan { get; set; }

        /// <summary>
        /// Timestamp of the image.
        /// </summary>
        [XmlElement(ElementName = "TimeStamp")]
        public DateTime Timestamp { get; set; }
    }
}
