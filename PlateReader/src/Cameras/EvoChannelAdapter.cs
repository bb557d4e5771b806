/*
 * Adapts an Evo camera channel to the exposure-control interface. Exposure, gain, flash and iris
 * commands go straight to the channel, while lighting, frame sequencing and built-in auto exposure
 * are left to subclasses. The constructor subscribes to the channel's image event and Dispose
 * removes that handler. Each incoming frame is checked against the expected pixel format and byte
 * count, wrapped in a RawImage with its exposure metadata, and raised through OnNewImageReceived.
 * Capabilities, width and height are read from the channel on every access rather than cached.
 */
using System;
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Base class for adapting an Evo API camera channel to ICameraChannelAdapter
    /// to hide the Evo API specific code.
    /// </summary>
    internal abstract class EvoChannelAdapter : ICameraChannelAdapter, IDisposable
    {
        private readonly ICameraChannel m_cameraChannel;
        private readonly PixelFormatEnum m_expectedPixelFormat;

        #region Public properties
        /// <summary>
        /// Builds a new object on every read, giving exposure limits in milliseconds and gain
        /// limits in decibels.
        /// </summary>
        public ExposureCapabilities ExposureCapabilities => new ExposureCapabilities(
            m_cameraChannel.MinExposureTime.TotalMilliseconds, 
            m_cameraChannel.MaxExposureTime.TotalMilliseconds, 
            m_cameraChannel.MinGainDecibels, 
            m_cameraChannel.MaxGainDecibels
            );

        public int Height => m_cameraChannel.Height;

        public int Width => m_cameraChannel.Width;

        public abstract bool SupportsBuiltInAutoExposure { get; }
        #endregion


        #region Events
        public event Action<RawImage> OnNewImageReceived;
        #endregion


        #region Public methods (abstract)
        public abstract void SetLighting(LightingType lighting);

        public abstract void SetExposureSequence(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands);

        public abstract void SetRepeatedExposureUsingSequencer(int sequencerFrameIndex, int sequencerFrameCount, TimeSpan exposureTime,
                                                               Gain gain, double flashFraction, int exposureIndex);

        public abstract void StartBuiltInAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings);
        #endregion


        #region Constructor
        protected EvoChannelAdapter(ICameraChannel cameraChannel, PixelFormatEnum expectedPixelFormat)
        {
            m_cameraChannel = cameraChannel;
            m_expectedPixelFormat = expectedPixelFormat;

            // The channel keeps a reference to this adapter through this handler until Dispose
            // removes it, so Dispose must be called to stop frames arriving.
            m_cameraChannel.NewImageReceived += OnChannelNewImageReceived;
        }
        #endregion


        #region Public methods
        public virtual void Dispose()
        {
            m_cameraChannel.NewImageReceived -= OnChannelNewImageReceived;
        }

        public static ImageStamp CreateStamp(IImageMetaData metadata)
        {
            return new ImageStamp(metadata.TimeStamp, metadata.TimeSpan, metadata.Index, true);
        }

        /// <summary>
        /// exposureTime arrives in milliseconds and is converted to a TimeSpan for the channel;
        /// exposureIndex is handed on with the settings unchanged.
        /// </summary>
        public virtual void ChangeExposure(double exposureTime, double gain, double flashFraction, int exposureIndex)
        {
            m_cameraChannel.SetManualExposureGainAndFlash(TimeSpanUtilities.FromMillisecondsAccurate(exposureTime), gain, flashFraction, exposureIndex);
        }

        public void MoveIrisAbsoluteFraction(double absoluteFraction)
        {
            // Qualified with EvoInterfaceControl so that the channel's own iris command type is
            // built, not the same-named type used by the exposure manager.
            m_cameraChannel.IrisExecuteCommand(new EvoInterfaceControl.IrisCommand(EvoInterfaceControl.IrisCommandType.MoveAbsoluteFraction, absoluteFraction));
        }

        public void MoveIrisRelativeFraction(double relativeFraction)
        {
            m_cameraChannel.IrisExecuteCommand(new EvoInterfaceControl.IrisCommand(EvoInterfaceControl.IrisCommandType.MoveRelativeFraction, relativeFraction));
        }
        #endregion


        #region Private methods
        private void OnChannelNewImageReceived(byte[] databytes, IImageMetaData metadata)
        {
            // Width and Height are read once so that the size check and the RawImage use the same
            // dimensions even if the channel reports a change meanwhile.
            var width = Width;
            var height = Height;

            // Throwing here, inside the channel's event handler, means the frame is dropped and
            // never reaches OnNewImageReceived.
            if (metadata.PixelFormat != m_expectedPixelFormat)
            {
                throw new Exception("Unexpected data type received.");
            }

            var imageFormat = m_expectedPixelFormat == PixelFormatEnum.Nv12 ? ImageColorFormat.NV12 : ImageColorFormat.GreyScale;
            // NV12 holds a full-size luma plane plus a half-size interleaved chroma plane, so a
            // 640x480 frame must be 460800 bytes, and a greyscale one 307200. The multiplication
            // runs before the integer division, so odd products are not rounded down early.
            var expectedBytes = imageFormat == ImageColorFormat.NV12 ? width * height * 3 / 2 : width * height;

            if (databytes.Length != expectedBytes)
            {
                throw new Exception("Unexpected data received.");
            }

            var image = new RawImage(width, height, imageFormat, databytes, false, CreateStamp(metadata))
            {
                ExposureDescription = GetExposureDescription(metadata),
                GainFactor = (float)metadata.Gain.ScaleFactor,
                ExposureIndex = metadata.ExposureAndGainTag,
                IrisPosition = metadata.IrisPosition,
            };
            OnNewImageReceived?.Invoke(image);
        }

        private static string GetExposureDescription(IImageMetaData metaData)
        {
            // For tag 3, 12.5 ms, 6 dB, iris 0.4 while moving and full flash this gives "(  3)
            // 12.5000 ms   6.0 dB  Iris: 40.0%(!)  Flash:100%".
            return string.Format("({0,3})  {1,6:F4} ms  {2,4:F1} dB  Iris:{3,5:F1}%{4}  Flash:{5,3:F0}%",
                                 metaData.ExposureAndGainTag,
                                 metaData.ExposureTime.TotalMilliseconds,
                                 metaData.Gain.Decibels,
                                 metaData.IrisPosition * 100,
                                 metaData.IsIrisChanging ? "(!)" : "",
                                 metaData.FlashFraction * 100);
        }
        #endregion
    }
}
