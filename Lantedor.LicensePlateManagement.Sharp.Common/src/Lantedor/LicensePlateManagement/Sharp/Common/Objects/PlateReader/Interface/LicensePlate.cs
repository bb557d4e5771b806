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

        public string Read
        {
            get => LprRead;
            set => LprRead = value;
        }

        /// <summary>
        /// A copy of the plate: its fields and custom fields, and deep copies of the images asked for.
        /// </summary>
        public LicensePlate(LicensePlate source, bool copyLprImage, bool copyContextImage, bool copyLprSubImage)
            : this(source.LprCameraName, source.ContextCameraName)
        {
            Copy(source, copyLprImage, copyContextImage, copyLprSubImage);
        }

        public string AnsiRead { get; set; }

        public float ConfidenceScore { get; set; }

        public bool IsBestPlate { get; set; }

        /// <summary>
        /// What the trigger of a single read handed on with it (true: use the LPR image as the context image).
        /// </summary>
        public object TriggerContext { get; set; }

        public PlateImageParameters PlateImageParameters
        {
            get => m_plateInfo?.PlateImageParameters;
            set
            {
                if (m_plateInfo != null)
                {
                    m_plateInfo.PlateImageParameters = value;
                }
            }
        }

        public double IrisPosition { get; set; }

        public int ExposureIndex { get; set; }

        public ExposureInfo ExposureInfo { get; private set; }

        public bool IsWaitingForContextImage { get; set; }

        public bool UseLprImageAsContextImage { get; set; }

        // The engine's read this plate was filled from (Copy(PlateInfo)); the plate extractor cuts the sub-image with it.
        private PlateInfo m_plateInfo;

        /// <summary>
        /// Takes the engine's read: the text, its time, its confidence, its place in the LPR image, its custom fields and trigger context.
        /// A null read empties them.
        /// </summary>
        public void Copy(PlateInfo plateInfo)
        {
            m_plateInfo = plateInfo == null ? null : new PlateInfo(plateInfo);
            LprRead = plateInfo?.Read ?? string.Empty;
            AnsiRead = plateInfo?.AnsiRead ?? string.Empty;
            ConfidenceScore = plateInfo?.ConfidenceScore ?? 0f;
            Left = plateInfo?.Left ?? 0;
            Right = plateInfo?.Right ?? 0;
            Top = plateInfo?.Top ?? 0;
            Bottom = plateInfo?.Bottom ?? 0;
            TriggerContext = plateInfo?.TriggerContext;
            if (plateInfo != null)
            {
                TimeStamp = plateInfo.TimeStamp;
                TimeSpan = plateInfo.TimeSpan;
            }
            if (plateInfo?.CustomFieldsDictionary != null)
            {
                foreach (var field in plateInfo.CustomFieldsDictionary)
                {
                    CustomFieldsDictionary[field.Key] = field.Value;
                }
            }
        }

        /// <summary>
        /// Becomes a copy of the other plate: its fields and custom fields, and deep copies of the images asked for (the others are dropped).
        /// </summary>
        public void Copy(LicensePlate source, bool copyLprImage, bool copyContextImage, bool copyLprSubImage)
        {
            Guid = source.Guid;
            LprRead = source.LprRead;
            AnsiRead = source.AnsiRead;
            TimeStamp = source.TimeStamp;
            TimeSpan = source.TimeSpan;
            LongitudeX = source.LongitudeX;
            LatitudeY = source.LatitudeY;
            ContextCameraName = source.ContextCameraName;
            LprCameraName = source.LprCameraName;
            CustomFieldsDictionary = new Dictionary<string, CustomField>(source.CustomFieldsDictionary);
            SourceUrl = source.SourceUrl;
            Left = source.Left;
            Right = source.Right;
            Top = source.Top;
            Bottom = source.Bottom;
            ContextBoundary = source.ContextBoundary;
            ContextImageAssociationReliable = source.ContextImageAssociationReliable;
            FocusQuality = source.FocusQuality;
            ConfidenceScore = source.ConfidenceScore;
            IsBestPlate = source.IsBestPlate;
            TriggerContext = source.TriggerContext;
            m_plateInfo = source.m_plateInfo == null ? null : new PlateInfo(source.m_plateInfo);
            IrisPosition = source.IrisPosition;
            ExposureIndex = source.ExposureIndex;
            ExposureInfo = source.ExposureInfo;
            IsWaitingForContextImage = source.IsWaitingForContextImage;
            UseLprImageAsContextImage = source.UseLprImageAsContextImage;
            LprImage = copyLprImage && source.LprImage != null ? new RawImage(source.LprImage) : null;
            ContextImage = copyContextImage && source.ContextImage != null ? new RawImage(source.ContextImage) : null;
            LprSubImage = copyLprSubImage && source.LprSubImage != null ? new RawImage(source.LprSubImage) : null;
        }

        public void UpdateExposure(ExposureInfo exposureInfo)
        {
            ExposureInfo = exposureInfo;
        }

        /// <summary>
        /// Cuts the plate out of the image with the extractor (grey scale pixels) into LprSubImage, compressed when asked.
        /// Without the engine's read (or with no extractor) the sub-image is left as it is.
        /// </summary>
        public void UpdateSubImage(IPlateExtractor plateExtractor, QualaZo.Common.Utilities.ISimpleImage image, bool compress)
        {
            if (plateExtractor == null || image == null || m_plateInfo == null)
            {
                return;
            }

            byte[] pixels = null;
            plateExtractor.GetPlateImage(image, m_plateInfo, out int width, out int height, ref pixels);
            if (pixels == null || width <= 0 || height <= 0)
            {
                return;
            }

            LprSubImage = new RawImage(width, height, ImageColorFormat.GreyScale, pixels, false, LprImage?.Stamp ?? new ImageStamp(TimeStamp));
            if (compress)
            {
                LprSubImage.Compress();
            }
        }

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
