using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.LicensePlateManagement.PlateReader.Adapters;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// One LPR image and the context image associated with it, as they go through the analytics
    /// (CameraGroup fills it, LprCamera analyses it, LicensePlateExtension turns it into a read).
    /// Instances are pooled by a Provider and reused: the images are buffers copied into, and each
    /// instance keeps the unique id it got when it was allocated.
    /// </summary>
    public class ImagesForAnalytics : IProvidable
    {
        private static int s_lastUniqueId;

        public ImagesForAnalytics()
            : this(string.Empty, string.Empty)
        {
        }

        public ImagesForAnalytics(string lprCameraName, string contextCameraName)
        {
            UniqueId = Interlocked.Increment(ref s_lastUniqueId);
            LprCameraName = lprCameraName;
            ContextCameraName = contextCameraName;
            LprImage = new RawImage();
            ContextImage = new RawImage();
            // A read takes this boundary (LicensePlateExtension), which the image feed and the data mapper use.
            ContextBoundary = Rectangle2d.Empty;
            CustomFields = new Dictionary<string, CustomField>();
        }

        public int UniqueId { get; }

        public string LprCameraName { get; set; }

        public string ContextCameraName { get; set; }

        public RawImage LprImage { get; set; }

        public RawImage ContextImage { get; set; }

        public DateTime TimeStamp { get; set; }

        public TimeSpan TimeSpan { get; set; }

        public int ExposureIndex { get; set; }

        public double IrisPosition { get; set; }

        public float FocusQuality { get; set; }

        public ExposureInfo ExposureInfo { get; set; }

        public string SourceUrl { get; set; }

        public bool IsWaitingForContextImage { get; set; }

        public bool ContextImageAssociationReliable { get; set; }

        public Rectangle2d ContextBoundary { get; set; }

        public bool UseLprImageAsContextImage { get; set; }

        public Dictionary<string, CustomField> CustomFields { get; }

        /// <summary>
        /// Copies the images (into the destination's own buffers) and everything read with them;
        /// the destination keeps its unique id.
        /// </summary>
        public static void Copy(ImagesForAnalytics source, ImagesForAnalytics destination)
        {
            destination.LprCameraName = source.LprCameraName;
            destination.ContextCameraName = source.ContextCameraName;
            CopyImage(source.LprImage, destination.LprImage);
            if (ReferenceEquals(source.ContextImage, source.LprImage))
            {
                destination.ContextImage = destination.LprImage;
            }
            else
            {
                if (destination.ContextImage == null || ReferenceEquals(destination.ContextImage, destination.LprImage))
                {
                    destination.ContextImage = new RawImage();
                }

                CopyImage(source.ContextImage, destination.ContextImage);
            }

            destination.TimeStamp = source.TimeStamp;
            destination.TimeSpan = source.TimeSpan;
            destination.ExposureIndex = source.ExposureIndex;
            destination.IrisPosition = source.IrisPosition;
            destination.FocusQuality = source.FocusQuality;
            destination.ExposureInfo = source.ExposureInfo;
            destination.SourceUrl = source.SourceUrl;
            destination.IsWaitingForContextImage = source.IsWaitingForContextImage;
            destination.ContextImageAssociationReliable = source.ContextImageAssociationReliable;
            destination.ContextBoundary = source.ContextBoundary;
            destination.UseLprImageAsContextImage = source.UseLprImageAsContextImage;
            destination.CustomFields.Clear();
            foreach (var pair in source.CustomFields)
            {
                destination.CustomFields[pair.Key] = pair.Value;
            }
        }

        private static void CopyImage(RawImage source, RawImage destination)
        {
            if (source != null)
            {
                destination.Copy(source);
            }
        }

        /// <summary>
        /// Copies a new LPR image into this instance and takes over what the image carries (time,
        /// exposure, iris, focus); what a previous use left (exposure info, custom fields) is cleared.
        /// </summary>
        public void UpdateLprImage(RawImage image)
        {
            if (LprImage == null || ReferenceEquals(LprImage, ContextImage))
            {
                LprImage = new RawImage();
            }

            LprImage.Copy(image);
            TimeStamp = image.Stamp.TimeStamp;
            TimeSpan = image.Stamp.TimeSpan;
            ExposureIndex = image.ExposureIndex;
            IrisPosition = image.IrisPosition;
            FocusQuality = image.FocusQuality;
            ExposureInfo = null;
            IsWaitingForContextImage = false;
            ContextImageAssociationReliable = false;
            CustomFields.Clear();
        }
    }
}
