using System;
using System.Collections.Generic;
using System.Drawing;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// One plate read with its images, position and custom fields.
    /// </summary>
    public class LicensePlate : ILicensePlate
    {
        public LicensePlate(string lprCameraName, string contextCameraName)
        {
            Guid = Guid.NewGuid();
            LprCameraName = lprCameraName;
            ContextCameraName = contextCameraName;
            CustomFieldsDictionary = new Dictionary<string, CustomField>();
            ContextBoundary = new Rectangle2d(new Point2d(0, 0), new Point2d(0, 0));
        }

        public Guid Guid { get; set; }

        public string LprRead { get; set; }

        public DateTime TimeStamp { get; set; }

        public TimeSpan TimeSpan { get; set; }

        public double LongitudeX { get; set; }

        public double LatitudeY { get; set; }

        public RawImage ContextImage { get; set; }

        public RawImage LprImage { get; set; }

        public RawImage LprSubImage { get; set; }

        public string ContextCameraName { get; set; }

        public string LprCameraName { get; set; }

        public Dictionary<string, CustomField> CustomFieldsDictionary { get; private set; }

        public string SourceUrl { get; set; }

        public int Left { get; set; }

        public int Right { get; set; }

        public int Top { get; set; }

        public int Bottom { get; set; }

        public Rectangle2d ContextBoundary { get; set; }

        public bool ContextImageAssociationReliable { get; set; }

        public string Read => LprRead;

        /// <summary>
        /// The plate's corners in the LPR image, clockwise from the top left.
        /// </summary>
        public Point[] PlateImageCornersInSourceImage => new[] { new Point(Left, Top), new Point(Right, Top), new Point(Right, Bottom), new Point(Left, Bottom) };

        public float FocusQuality { get; set; }

        public ILicensePlate Clone()
        {
            var clone = (LicensePlate)MemberwiseClone();
            clone.CustomFieldsDictionary = new Dictionary<string, CustomField>(CustomFieldsDictionary);
            return clone;
        }
    }
}
