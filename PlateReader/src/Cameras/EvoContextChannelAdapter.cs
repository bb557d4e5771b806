/*
 * Adapts a context camera channel to the plate reader's channel interface, grabbing NV12 frames
 * through the base adapter. A lighting change becomes a colour adaptation matrix preset, which is
 * pushed to the FPGA only when it differs from the last lighting applied. Built-in auto exposure
 * turns the reader's millisecond and decibel settings into the channel's own parameter object,
 * after attaching a verbose file logger that is made once and kept until Dispose. Dispose detaches
 * that logger from the channel before disposing it.
 */
using System;
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

using ColorAdaptationMatrixPreset = EvoInterfaceControl.ContextControl.ColorAdaptationMatrixPreset;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    internal class EvoContextChannelAdapter : EvoChannelAdapter
    {
        #region Fields
        /// <summary>
        /// Kept as the context-specific interface so the colour pipeline, auto exposure and verbose
        /// log members can be reached without casting the base channel.
        /// </summary>
        private readonly IContextCameraChannel m_contextCameraChannel;
        /// <summary>
        /// Created by the first StartBuiltInAutoExposure call and reused afterwards; it stays null
        /// if its construction failed, so the next start tries again.
        /// </summary>
        private AutoExposureVerboseLogAdapter m_autoExposureVerboseLogAdapter;
        /// <summary>
        /// Last lighting value passed through SetLighting, unsupported ones included, used to skip
        /// repeated identical requests.
        /// </summary>
        private LightingType m_currentLighting;
        /// <summary>
        /// Limits the unsupported lighting warning to one per adapter instance, so repeated bad
        /// values do not flood the log.
        /// </summary>
        private bool m_lightingTypeErrorHasBeenLogged;
        #endregion

        #region Properties
        public override bool SupportsBuiltInAutoExposure { get { return true; } }
        #endregion

        #region Methods
        public EvoContextChannelAdapter(IContextCameraChannel contextCameraChannel)
            : base(contextCameraChannel, PixelFormatEnum.Nv12)
        {
            m_contextCameraChannel = contextCameraChannel;
        }

        public override void Dispose()
        {
            base.Dispose();

            // Force close of the log file before disposing m_autoExposureVerboseLogAdapter:
            m_contextCameraChannel.AutoExposureVerboseLog = null;

            if (m_autoExposureVerboseLogAdapter != null)
            {
                m_autoExposureVerboseLogAdapter.Dispose();
            }
        }



        public override void SetLighting(LightingType lighting)
        {
            // Reapplying the same lighting would rewrite the colour matrix and reprogram the FPGA
            // for no change, so equal values return early.
            if (lighting == m_currentLighting)
            {
                // This setting is already set, nothing to do.
                return;
            }

            ColorAdaptationMatrixPreset colorMatrix;
            switch (lighting)
            {
                case LightingType.DlInverse:
                    colorMatrix = ColorAdaptationMatrixPreset.DlInverse;
                    break;

                case LightingType.HighPressureSodium:
                    colorMatrix = ColorAdaptationMatrixPreset.HighPressureSodium;
                    break;

                // Daylight uses the Neutral preset; DlInverse is the only daylight case with a
                // preset of its own.
                case LightingType.Dl:
                    colorMatrix = ColorAdaptationMatrixPreset.Neutral;
                    break;

                case LightingType.Fluorescent:
                    colorMatrix = ColorAdaptationMatrixPreset.Fluorescent;
                    break;

                case LightingType.Halogen3200:
                    colorMatrix = ColorAdaptationMatrixPreset.Halogen3200;
                    break;

                case LightingType.Halogen4000:
                    colorMatrix = ColorAdaptationMatrixPreset.Halogen4000;
                    break;

                case LightingType.IncandescentLightBulb:
                    colorMatrix = ColorAdaptationMatrixPreset.IncandescentLightBulb;
                    break;

                // Any other value falls back to Neutral and warns once. Because m_currentLighting
                // is still updated below, the same unsupported value will not reach this branch
                // again until a different value has been set.
                default:
                    if (!m_lightingTypeErrorHasBeenLogged)
                    {
                        Log.LogWarning("Plate Reader", $"Unsupported LightingType: {lighting}");
                        m_lightingTypeErrorHasBeenLogged = true;
                    }

                    colorMatrix = ColorAdaptationMatrixPreset.Neutral;
                    break;
            }

            // Writes the preset into the channel's colour pipeline parameters, then pushes those
            // parameters to the FPGA as a separate step.
            m_contextCameraChannel.ColorPipelineParameters.ColorMatrix = colorMatrix;
            m_contextCameraChannel.ApplyColorPipelineParametersToFpga();

            // Recorded only after the FPGA update, so if either call throws, the next SetLighting
            // with the same value tries again.
            m_currentLighting = lighting;
        }
        #endregion

        #region Context continuous exposure methods
        public override void SetExposureSequence(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            throw new NotImplementedException("Changing exposure using sequencer is not implemented on the Context camera.");
        }

        public override void SetRepeatedExposureUsingSequencer(int sequencerFrameIndex, int sequencerFrameCount, TimeSpan exposureTime, Gain gain, double flashFraction, int exposureIndex)
        {
            throw new NotImplementedException("Setting exposure using sequencer is not implemented on the Context camera.");
        }
        #endregion

        #region Methods for auto exposure
        public override void StartBuiltInAutoExposure(AutoExposureSettings autoExposureSettings, CameraExposureSettings exposureSettings)
        {
            // The verbose logger is attached to the channel only on the first start; later starts
            // reuse it and only send new parameters.
            if (m_autoExposureVerboseLogAdapter == null)
            {
                try
                {
                    m_autoExposureVerboseLogAdapter = new AutoExposureVerboseLogAdapter("Context camera", autoExposureSettings.LoggerMaximumEntries);
                }
                catch (Exception ex)
                {
                    // A logger failure is logged but does not stop auto exposure: the channel then
                    // receives a null verbose log and the start goes on.
                    Log.LogError("Plate Reader", "Cannot create auto-exposure log adapter.", ex);
                }

                m_contextCameraChannel.AutoExposureVerboseLog = m_autoExposureVerboseLogAdapter;
            }

            // Shutter limits arrive in milliseconds and become TimeSpans, and gain limits pass
            // through in decibels. TargetMeanLuma is clamped to 0..4095 before the cast to ushort,
            // so a setting such as 5000 becomes 4095 and -10 becomes 0, instead of wrapping.
            var contextAutoExposureParameters = new ContextAutoExposureParameters()
            {
                ExposureStepFactor = autoExposureSettings.ExposureStepFactor,

                MinExposureTime = TimeSpanUtilities.FromMillisecondsAccurate(exposureSettings.ShutterTimeMin),
                MaxExposureTime = TimeSpanUtilities.FromMillisecondsAccurate(exposureSettings.ShutterTimeMax),
                MinGainDecibels = exposureSettings.GainMin,
                MaxGainDecibels = exposureSettings.GainMax,

                TargetMeanLuma = (ushort)(Math.Max(0, Math.Min(4095, autoExposureSettings.TargetMeanLuma))),

                UseFlash = exposureSettings.FlashEnabled,
                UseAutoIris = autoExposureSettings.UseAutoIris,
            };
            // Flash thresholds: above the high gain the channel is told to lengthen the flash, and
            // below the low gain to shorten it. Both are converted from decibels.
            contextAutoExposureParameters.FlashControllerParameters.GainOverWhichWeIncreaseFlashDuration = Gain.FromDecibels(autoExposureSettings.FlashHighGainThreshold);
            contextAutoExposureParameters.FlashControllerParameters.GainUnderWhichWeDecreaseFlashDuration = Gain.FromDecibels(autoExposureSettings.FlashLowGainThreshold);

            // Auto iris thresholds: the iris closes when exposure time drops under the configured
            // milliseconds, and opens when gain rises over the configured decibels.
            contextAutoExposureParameters.AutoIrisParameters.ExposureTimeUnderWhichWeCloseIris = TimeSpanUtilities.FromMillisecondsAccurate(autoExposureSettings.ExposureTimeUnderWhichWeCloseIris);
            contextAutoExposureParameters.AutoIrisParameters.GainOverWhichWeOpenIris = Gain.FromDecibels(autoExposureSettings.GainOverWhichWeOpenIris);

            m_contextCameraChannel.StartAutoExposure(contextAutoExposureParameters);
        }

        
        /// <summary>
        /// Forwards the channel's ILog verbose output to one LowOverheadFileLogger, created with a
        /// fixed auto exposure name and the given prefix; the source argument of each call is
        /// ignored.
        /// </summary>
        private class AutoExposureVerboseLogAdapter : ILog, IDisposable
        {
            #region Fields
            private readonly LowOverheadFileLogger m_logger;
            #endregion

            #region Constructors
            public AutoExposureVerboseLogAdapter(string logPrefix, int maxEntryCount)
            {
                m_logger = new LowOverheadFileLogger("Auto Exposure (Verbose)", logPrefix)
                {
                    MaxEntryCount = maxEntryCount
                };
            }
            #endregion

            #region ILog members
            public void Dispose()
            {
                m_logger.Dispose();
            }

            public bool IsSourceActive(string source)
            {
                // The logger's active state is checked with CheckIfLogIsActive before
                // IsSourceActive is read, so the answer comes from the check made during this
                // call.
                m_logger.CheckIfLogIsActive();
                return m_logger.IsSourceActive;
            }

            public void LogDebug(string source, string message, Exception exception)
            {
                throw new NotImplementedException();
            }

            public void LogError(string source, string message, Exception exception)
            {
                m_logger.LogError(message, exception);
            }


            public void LogInformation(string source, string message)
            {
                throw new NotImplementedException();
            }

            public void LogPerformance(string source, string message)
            {
                m_logger.LogPerformance(message);
            }


            public void LogWarning(string source, string message, Exception exception)
            {
                m_logger.LogWarning(message, exception);
            }


            public void RegisterSourceIfNecessary(string sourceName, bool isActive)
            {
                throw new NotImplementedException();
            }
            #endregion ILog member
        } // AutoExposureVerboseLogAdapter
        #endregion
    } // EvoContextChannelAdapter
}
