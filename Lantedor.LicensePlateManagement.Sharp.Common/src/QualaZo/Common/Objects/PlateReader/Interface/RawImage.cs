using System;
using System.Drawing.Imaging;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// One camera frame: its pixels (or compressed bytes) with the capture metadata.
    /// </summary>
    public class RawImage : IRawImage, IDisposable
    {
        /// <summary>
        /// The formats an image is compressed to: PNG for Png, JPEG for the others.
        /// </summary>
        public enum CompressedImageFormatType
        {
            Compressed,
            Jpeg,
            Png,
            CompressedJpeg,
            OptimizedForSpeed,
            Jpg = Jpeg,
            PNG = Png
        }

        public RawImage()
        {
            Stamp = new ImageStamp(DateTime.MinValue);
        }

        public RawImage(IRawImage sourceImage)
            : this()
        {
            Copy(sourceImage);
        }

        /// <summary>
        /// An image of the given bytes, as they are (compressed or not).
        /// </summary>
        public RawImage(byte[] data, bool isCompressed)
            : this()
        {
            Data = data;
            Size = data?.Length ?? 0;
            IsCompressed = isCompressed;
        }

        public RawImage(int width, int height, ImageColorFormat colorFormat, byte[] data, bool isCompressed, ImageStamp stamp)
        {
            Width = width;
            Height = height;
            ColorFormat = colorFormat;
            Data = data;
            IsCompressed = isCompressed;
            Stamp = stamp;
            BitPerPixel = colorFormat == ImageColorFormat.RGB ? 24 : 8;
            Stride = isCompressed ? 0 : width * BitPerPixel / 8;
            Size = data?.Length ?? 0;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public int BitPerPixel { get; set; }

        public int Stride { get; set; }

        public int BytesPerPixel => BitPerPixel / 8;

        public int Size { get; set; }

        public bool IsColour => ColorFormat == ImageColorFormat.RGB || ColorFormat == ImageColorFormat.NV12;

        public byte[] Data { get; set; }

        public ImageStamp Stamp { get; set; }

        public ImageColorFormat ColorFormat { get; set; }

        public int ExposureIndex { get; set; }

        public string ExposureDescription { get; set; }

        public float GainFactor { get; set; }

        public float FocusQuality { get; set; }

        public double IrisPosition { get; set; }

        public bool IsCompressed { get; set; }

        public DateTime TimeStamp => Stamp.TimeStamp;

        /// <summary>
        /// Compresses the pixels in place (with the given compressor, else a new one); true when the
        /// image holds compressed bytes afterwards, false when it has no data.
        /// </summary>
        public bool Compress(CompressedImageFormatType format = CompressedImageFormatType.Compressed, IImageCompressor imageCompressor = null)
        {
            if (IsCompressed)
            {
                return true;
            }

            if (Data == null)
            {
                return false;
            }

            var imageFormat = format == CompressedImageFormatType.Png ? ImageFormat.Png : ImageFormat.Jpeg;
            if (imageCompressor != null)
            {
                imageCompressor.Compress(this, imageFormat);
            }
            else
            {
                using (var compressor = new ImageCompressor())
                {
                    compressor.Compress(this, imageFormat);
                }
            }

            return IsCompressed;
        }

        /// <summary>
        /// Repeats each line of the uncompressed pixels, so that a field of an interlaced frame (half
        /// its height) gets the frame's height; compressed bytes are left as they are.
        /// </summary>
        public void DoubleUpLines()
        {
            if (IsCompressed || Data == null)
            {
                return;
            }

            int lineLength = Width * BytesPerPixel;
            var doubled = new byte[lineLength * Height * 2];
            for (int y = 0; y < Height; y++)
            {
                Buffer.BlockCopy(Data, y * lineLength, doubled, 2 * y * lineLength, lineLength);
                Buffer.BlockCopy(Data, y * lineLength, doubled, (2 * y + 1) * lineLength, lineLength);
            }

            Data = doubled;
            Height *= 2;
            Stride = lineLength;
            Size = doubled.Length;
        }

        /// <summary>
        /// Decodes compressed bytes in place to pixels (RGB, or grey scale when every pixel is grey); the capture metadata stays.
        /// </summary>
        public void Uncompress()
        {
            if (!IsCompressed || Data == null)
            {
                return;
            }

            var decoded = ImageCompressor.Uncompress(Data, out _);
            Width = decoded.Width;
            Height = decoded.Height;
            ColorFormat = decoded.ColorFormat;
            BitPerPixel = decoded.BitPerPixel;
            Stride = decoded.Stride;
            Data = decoded.Data;
            Size = decoded.Size;
            IsCompressed = false;
        }

        /// <summary>
        /// The RGB pixels combined into one grey byte per pixel (the mean of the three channels); other formats give their data as it is.
        /// </summary>
        public byte[] CombineRgb()
        {
            if (ColorFormat != ImageColorFormat.RGB || IsCompressed || Data == null)
            {
                return Data;
            }

            var grey = new byte[Width * Height];
            for (int i = 0; i < grey.Length; i++)
            {
                grey[i] = (byte)((Data[3 * i] + Data[3 * i + 1] + Data[3 * i + 2]) / 3);
            }

            return grey;
        }

        /// <summary>
        /// Lets go of the pixels.
        /// </summary>
        public void Dispose()
        {
            Data = null;
            Size = 0;
        }

        public void Copy(IRawImage sourceImage)
        {
            Width = sourceImage.Width;
            Height = sourceImage.Height;
            BitPerPixel = sourceImage.BitPerPixel;
            Stride = sourceImage.Stride;
            Size = sourceImage.Size;
            Data = sourceImage.Data == null ? null : (byte[])sourceImage.Data.Clone();
            Stamp = sourceImage.Stamp;
            ColorFormat = sourceImage.ColorFormat;
            ExposureIndex = sourceImage.ExposureIndex;
            ExposureDescription = sourceImage.ExposureDescription;
            GainFactor = sourceImage.GainFactor;
            FocusQuality = sourceImage.FocusQuality;
            IrisPosition = sourceImage.IrisPosition;
            IsCompressed = sourceImage.IsCompressed;
        }
    }

    /// <summary>
    /// When a frame was taken: its time, the time since the camera's epoch and its frame index.
    /// </summary>
    public struct ImageStamp
    {
        public ImageStamp(DateTime timeStamp)
            : this(timeStamp, TimeSpan.Zero, 0, false)
        {
        }

        /// <summary>
        /// A stamp whose index may be missing (null).
        /// </summary>
        public ImageStamp(DateTime timeStamp, TimeSpan timeSpan, long? indexStamp, bool indexStampReliable)
            : this(timeStamp, timeSpan, 0, indexStampReliable)
        {
            IndexStamp = indexStamp;
        }

        public ImageStamp(DateTime timeStamp, TimeSpan timeSpan, long indexStamp, bool indexStampReliable)
        {
            TimeStamp = timeStamp;
            TimeSpan = timeSpan;
            IndexStamp = indexStamp;
            IndexStampReliable = indexStampReliable;
        }

        public DateTime TimeStamp { get; }

        public TimeSpan TimeSpan { get; }

        /// <summary>
        /// The frame's index; null when the camera gives none.
        /// </summary>
        public long? IndexStamp { get; }

        public bool IndexStampReliable { get; }
    }

    public enum CameraPurposeType
    {
        Lpr,
        Tire,
        Context,
        ContextLpr,
        // A camera facing the other way: an LPR camera associated with it takes it as its context camera.
        Reverse,
        // A camera reported only as connected (PlateReader's Discovery).
        Connectivity,
        // A camera whose purpose is not known (announced as an LPR camera to a security center).
        Undefined
    }

    /// <summary>
    /// A camera of the plate reader as its clients see it.
    /// </summary>
    public class CameraInfo
    {
        public string Name { get; set; }

        public CameraPurposeType Purpose { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public bool IsColour { get; set; }

        public string ContextCameraName { get; set; }

        public string TireCameraName { get; set; }

        public double[] Exposures { get; set; }

        /// <summary>
        /// A copy of <see cref="Exposures"/> the extensions may keep.
        /// </summary>
        public double[] ClonedExposuresArrayToUseForExtensionOnly
        {
            get => (double[])Exposures?.Clone();
            set => Exposures = value;
        }

        /// <summary>
        /// A copy of what clients see of the camera (not the live camera).
        /// </summary>
        public CameraInfo Clone()
        {
            return new CameraInfo
            {
                Name = Name,
                Purpose = Purpose,
                Width = Width,
                Height = Height,
                IsColour = IsColour,
                ContextCameraName = ContextCameraName,
                TireCameraName = TireCameraName,
                Exposures = (double[])Exposures?.Clone()
            };
        }
    }

    public class Hardware
    {
        public Hardware(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class VersionInfo
    {
        public VersionInfo(Hardware hardware)
        {
            Hardware = hardware;
        }

        public Hardware Hardware { get; }

        public string Name => Hardware.Name;
    }

    public class SetFocusExposureResult
    {
        public double IrisLevel { get; set; }
    }

    public class BeginZoomAndFocusResult
    {
        public double ExposureLevel { get; set; }

        public bool FlashEnabled { get; set; }

        public SetFocusExposureResult SetFocusExposureResult { get; set; }
    }

    public class VehicleDetectionCalibrationStatus
    {
        public VehicleDetectionCalibrationStatus(DateTime dateTimeUtc, bool isCompleted, int nbVehicleMissingForCompletingCalibration, string configurationReview = null)
        {
            DateTimeUtc = dateTimeUtc;
            IsCompleted = isCompleted;
            NbVehicleMissingForCompletingCalibration = nbVehicleMissingForCompletingCalibration;
            ConfigurationReview = configurationReview;
        }

        /// <summary>
        /// A status that also tells whether the detector waits for its configuration (no LPR field of view in the context image).
        /// </summary>
        public VehicleDetectionCalibrationStatus(DateTime dateTimeUtc, bool isCompleted, int nbVehicleMissingForCompletingCalibration, bool waitingForConfiguration)
            : this(dateTimeUtc, isCompleted, nbVehicleMissingForCompletingCalibration)
        {
            WaitingForConfiguration = waitingForConfiguration;
        }

        public bool WaitingForConfiguration { get; }

        public DateTime DateTimeUtc { get; }

        public bool IsCompleted { get; }

        public int NbVehicleMissingForCompletingCalibration { get; }

        public string ConfigurationReview { get; }
    }

    public delegate void CalibrationProgress(VehicleDetectionCalibrationStatus status);

    /// <summary>
    /// A camera the LPR reads images from.
    /// </summary>
    public interface ICameraImagesReader
    {
        string Name { get; }

        /// <summary>
        /// Fills the image with the camera's newest frame taken after the time; false when there is none.
        /// </summary>
        bool GetNewLastImage(string cameraName, ref RawImage image, DateTime after);

        /// <summary>
        /// Raised with each new frame of the camera.
        /// </summary>
        event Action<RawImage> NewImageHandler;

        /// <summary>
        /// Copies into the image the stored frame closest to the stamp, and tells how good the match is.
        /// </summary>
        ImageAssociationQuality GetClosestImage(RawImage image, ImageStamp imageStamp, bool resize);
    }

    /// <summary>
    /// A connection of an external system (a VMS) to the plate reader.
    /// </summary>
    public interface IExternalSystemConnection
    {
        bool Disposed { get; }

        bool HasPlateEventWatchItem { get; }

        string IpAddress { get; }

        bool IsConnected { get; }

        int WcfPort { get; }
    }
}
