using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
// ReSharper disable MemberCanBePrivate.Global and MemberCanBeMadeStatic.Local

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Manages the exposure of a single camera.
    /// </summary>
    public class CameraExposureManager : IDisposable
    {
        #region Private data
        private readonly AutoExposureSettings m_autoExposureSettings;
        private readonly string m_cameraName;
        private readonly ICameraChannelAdapter m_channelAdapter;
        private readonly CameraExposureSettings m_defaultExposureSettings;
        private readonly ExposureManagerForFocus m_exposureManagerForFocus;
        private readonly TimeoutHelper m_focusTimeoutHelper;
        private const string SourceName = "Plate Reader";
        private Action m_actionToPerformOnEndZoomAndFocus;
        private int m_currentExposureIndex;
        private CameraExposureSettings m_exposureSettingsBackup;
        private ExposuresProgression m_exposuresProgression;
        #endregion


        #region Constructor 
        /// <summary>
        /// Initializes a new instance of the CameraExposureManager class. 
        /// </summary>
        /// <param name="cameraName">Name of the camera this object is managing the exposure of.</param>
        /// <param name="channelAdapter">Provides access to setting exposure commands for a specific camera.</param>
        /// <param name="autoExposureSettings">The auto exposure settings calculated for HAL config</param>
        /// <param name="defaultExposureSettings">The default exposure settings to use on start.</param>
        /// <param name="exposureCapabilities">The exposure capabilities supported by this camera.</param>
        /// <param name="exposureCapabilitiesForFocus">The range of exposure settings for focus.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity", Justification = "No multithreading in this constructor.")]
        public CameraExposureManager(string cameraName, ICameraChannelAdapter channelAdapter, AutoExposureSettings autoExposureSettings, CameraExposureSettings defaultExposureSettings, ExposureCapabilities exposureCapabilities, ExposureCapabilities exposureCapabilitiesForFocus)
        {
            try
            {
                m_cameraName = cameraName;
                m_channelAdapter = channelAdapter;
                m_autoExposureSettings = autoExposureSettings;
                m_defaultExposureSettings = new CameraExposureSettings(defaultExposureSettings);

                ExposureCapabilities = exposureCapabilities;
                m_exposureManagerForFocus = new ExposureManagerForFocus(exposureCapabilitiesForFocus);
                m_focusTimeoutHelper = new TimeoutHelper(() =>
                {
                    Log.LogWarning(SourceName, $"{m_cameraName} : Zoom and focus timed out.", null);
                    EndZoomAndFocus();
                });

                if (!AreSettingsValid(defaultExposureSettings, ExposureCapabilities))
                {
                    Log.LogError(SourceName, $"{m_cameraName} : Invalid default exposure settings.", null);
                }

                SetExposureConfiguration(m_defaultExposureSettings, true, false);
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "Error when initializing CameraExposureManager.", ex);
            }
        }
        #endregion


        #region Public properties
        /// <summary>
        /// In sequencer mode this property is just a getter.
        /// Get or set the current camera frame exposure index.  The overall exposure setting (of which there may be more than one in the repeated sequence) to use, in the range [0, NumExposures].
        /// </summary>
        public int CurrentExposureIndex
        {
            get { return m_currentExposureIndex; }
            set
            {
                if (m_currentExposureIndex == value) return;

                var flashEnabled = m_exposureSettingsBackup.FlashEnabled;
                var lighting = m_exposureSettingsBackup.Lighting;
                ForceExposureChange(value, flashEnabled, lighting);
            }
        }

        /// <summary>
        /// The default exposure settings for this camera.
        /// </summary>
        public CameraExposureSettings DefaultExposureSettings => m_defaultExposureSettings;

        /// <summary>
        /// Gets the exposure capabilities for this camera.
        /// </summary>
        public ExposureCapabilities ExposureCapabilities { get; }

        /// <summary>
        /// Focus mode on or off.
        /// </summary>
        public bool IsFocusModeActive { get; private set; }

        /// <summary>
        /// In sequencer mode this property is just a getter.
        /// Get the number of exposure setting that this camera supports.
        /// </summary>
        public int NumExposures => m_exposuresProgression?.NumExposures ?? 0;
        #endregion


        #region Events
        public event AutoExposureRestartRequestedDelegate AutoExposureRestartRequested;

        public event ExposureProgressionChangedDelegate ExposureProgressionChanged;
        #endregion


        #region Public methods
        /// <summary>
        /// Dispose of managed resources.
        /// </summary>
        public void Dispose()
        {
            m_focusTimeoutHelper?.Dispose();
        }

        /// <summary>
        /// Enter into focus exposure mode.
        /// </summary>
        /// <param name="timeout">Time-out span after which forces to end focus mode.</param>
        /// <param name="actionToPerformOnStart">action to perform after changing exposure to focus settings</param>
        /// <param name="actionToPerformOnEnd">Action to perform before exiting focus</param>
        /// <returns>Result of zoom and focus operation started.</returns>
        public BeginZoomAndFocusResult BeginZoomAndFocus(TimeSpan timeout, Action actionToPerformOnStart, Action actionToPerformOnEnd)
        {
            if (IsFocusModeActive)
            {
                Log.LogWarning(SourceName, $"{m_cameraName} : Received another BeginZoomAndFocus without having received EndZoomAndFocus.", null);
            }
            else
            {
                Log.LogInformation(SourceName, $"{m_cameraName} : Entering zoom and focus.");
            }

            actionToPerformOnStart?.Invoke();

            IsFocusModeActive = true;

            // Enter focus mode and use balanced exposure as default exposure in focus.
            m_exposureManagerForFocus.Begin();
            var result = SetFocusExposure(.5, false);

            m_focusTimeoutHelper.Start(timeout);

            m_actionToPerformOnEndZoomAndFocus = actionToPerformOnEnd;

            BeginZoomAndFocusResult beginZoomAndFocusResult = new BeginZoomAndFocusResult
            {
                ExposureLevel = 0.5,
                FlashEnabled = false,
                SetFocusExposureResult = result,
            };

            return beginZoomAndFocusResult;
        }

        /// <summary>
        /// Leave focus exposure mode.
        /// </summary>
        public void EndZoomAndFocus()
        {
            if (IsFocusModeActive)
            {
                Log.LogInformation(SourceName, $"{m_cameraName} : Leaving zoom and focus.");
            }
            else
            {
                Log.LogWarning(SourceName, $"{m_cameraName} : Received another EndZoomAndFocus without having received BeginZoomAndFocus.", null);
            }

            IsFocusModeActive = false;

            m_actionToPerformOnEndZoomAndFocus?.Invoke();
            m_focusTimeoutHelper.Stop();

            if (m_exposureSettingsBackup == null) return; // Start not called
            SetExposureConfiguration(m_exposureSettingsBackup, false, true);
        }

        /// <summary>
        /// In sequencer mode this property cannot be used.
        /// Get the exposure times for each of the exposures.
        /// </summary>
        /// <returns>the exposure times for each of the exposures; or null if this object has not been Started.</returns>
        public double[] GetAllExposureTimes()
        {
            return m_exposuresProgression?.GetAllExposureTimes();
        }

        /// <summary>
        /// In sequencer mode this property cannot be used.
        /// Get the current frame gain being used (in the gain range set in CameraExposureSettings).
        /// </summary>
        /// <returns>the gain in decibels currently in use; or 0 if this object has not been Started.</returns>
        public double GetGain()
        {
            var prog = m_exposuresProgression;
            if (prog == null) return 0;
            Gain gain = prog.GetExposureAndGain(m_currentExposureIndex).Gain;
            return gain.Decibels;
        }

        /// <summary>
        /// Set the exposure index to that specified, while maintaining the current frame exposure sequence (typically corresponding to decreasing exposure).
        /// Use this function if the autoExposure algorithm needs to control the current frame exposure index to drive the progression.
        /// </summary>
        /// <param name="exposureIndex">The selected current frame exposure setting index.</param>
        /// <param name="irisCommand">Where to set the camera Iris position (if the HAL supports Iris control) for the new exposure.</param>
        public void SetExposureByAutoExposure(int exposureIndex, IrisCommand irisCommand)
        {
            if (IsFocusModeActive)
            {
                // Ignore exposure index change during ZoomAndFocus
                return;
            }

            CurrentExposureIndex = exposureIndex;
            ApplyAutoExposureIrisCommand(irisCommand);
        }

        /// <summary>
        /// Set the current frame exposure sequence to the specified sequence.
        /// Use this function if the HAL supports sequencing of frames, to take a frame, in sequence, using the next item in the sequence, cyclically.
        /// </summary>
        /// <param name="exposures">The sequence of frame exposures to use.</param>
        /// <param name="stopRepeatedCommands">If true, any pending repeated changes are stopped, else they continue in effect until the entire sequence is complete.</param>
        public void SetExposureSequenceByAutoExposure(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands)
        {
            if (IsFocusModeActive)
            {
                // Ignore exposure index change during ZoomAndFocus
                return;
            }

            m_channelAdapter.SetExposureSequence(exposures, stopRepeatedCommands);
        }

        /// <summary>
        /// Set exposure, gain, and flash to what is given in exposure and issue the imager and illumination commands.
        /// </summary>
        /// <param name="sequencerFrameIndex">The current position in a repeated sequence - a rotating index of the setting to use next in the range [0, NumExposures) - so called because it is the sequencer frame index.</param>
        /// <param name="sequencerFrameCount">The total number of frames in the sequencer now set up.</param>
        /// <param name="exposure">the exposure, gain, flash and exposure tag info to set for this sequence element.</param>
        public void SetRepeatedExposureByAutoExposure(int sequencerFrameIndex, int sequencerFrameCount, ExposureTimeGainFlashTag exposure)
        {
            if (IsFocusModeActive)
            {
                // Ignore exposure change during ZoomAndFocus
                return;
            }

            m_currentExposureIndex = -1;
            m_channelAdapter.SetRepeatedExposureUsingSequencer(sequencerFrameIndex, sequencerFrameCount, exposure.ExposureTime, exposure.Gain, exposure.FlashFraction, exposure.Tag);
        }

        /// <summary>
        /// Sets the camera exposure and gain range.
        /// The exposure search range will could be expanded from/constrained within the settings provided.
        /// </summary>
        /// <param name="exposureSettings">New exposure settings to use.</param>
        public void SetExposureConfiguration(CameraExposureSettings exposureSettings)
        {
            if (!AreSettingsValid(exposureSettings, ExposureCapabilities))
            {
                Log.LogError(SourceName, $"{m_cameraName} : received invalid exposure settings. Ignoring.", null);
                return;
            }

            if (IsFocusModeActive)
            {
                Log.LogWarning(SourceName, $"{m_cameraName} : Received exposure configuration while in ZoomAndFocus. Leaving ZoomAndFocus.", null);
                IsFocusModeActive = false;
                m_actionToPerformOnEndZoomAndFocus?.Invoke();
                m_focusTimeoutHelper.Stop();
            }

            SetExposureConfiguration(exposureSettings, true, true);
        }

        /// <summary>
        /// Set focus exposure Exposure.
        /// </summary>
        /// <param name="exposureLevel">new exposure level [0.0, 1.0] (0 = dark, 1 = bright).</param>
        /// <param name="flashEnabled">flash on/off</param>
        /// <returns>Result of Focus exposure.</returns>
        public SetFocusExposureResult SetFocusExposure(double exposureLevel, bool flashEnabled)
        {
            if (!IsFocusModeActive)
            {
                Log.LogError(SourceName, $"{m_cameraName} : Expsosure level for zoom and focus is ignored because BeginZoomAndFocus had not been received.", null);
                return null;
            }

            if ((exposureLevel < 0) || (exposureLevel > 1))
            {
                Log.LogWarning(SourceName, $"{m_cameraName}  Illegal exposureLevel: {exposureLevel}", null);
                return null;
            }

            m_focusTimeoutHelper.Restart();
            var exposureForFocus = m_exposureManagerForFocus.SetExposure(exposureLevel);

            var exposureSettings = new CameraExposureSettings
            {
                ExposureMode = ExposureMode.Manual,
                FlashEnabled = flashEnabled,
                Gain = exposureForFocus.Gain,
                Lighting = m_exposureSettingsBackup?.Lighting ?? LightingType.Off,
                ShutterTime = exposureForFocus.ExposureTime,
                Iris = exposureForFocus.SetFocusExposureResult.IrisLevel,
            };

            SetExposureConfiguration(exposureSettings, false, true);
            return exposureForFocus.SetFocusExposureResult;
        }

        /// <summary>
        /// Fix the gain (if this is not being driven by the autoExposure algorithm).
        /// Only valid in SingleFrame mode.
        /// </summary>
        /// <param name="gain">the gain to use for all subsequent frames</param>
        public void SetGain(double gain)
        {
            var prog = m_exposuresProgression;
            if (prog == null) return;
            var config = m_exposureSettingsBackup;

            if (config?.ExposureMode == ExposureMode.Default)
            {
                config = m_defaultExposureSettings;
            }

            if (config == null) return;

            var setting = new CameraExposureSettings(config)
            {
                ExposureMode = ExposureMode.Custom,
                Gain = gain,
                GainMax = gain,
                GainMin = gain,
            };

            SetExposureConfiguration(setting, true, true);
        }

        public void SetIris(double absolutePosition)
        {
            var config = m_exposureSettingsBackup;
            if (config == null)
                return;

            if (config?.ExposureMode == ExposureMode.Default)
            {
                config = m_defaultExposureSettings;
            }

            if (config == null) return;

            CameraExposureSettings setting = new CameraExposureSettings(config)
            {
                ExposureMode = ExposureMode.Custom,
                Iris = absolutePosition,
            };
            SetExposureConfiguration(setting, true, true);
        }

        /// <summary>
        /// Start the system; specify the initial configuration.
        /// Start automatic exposure adaptation.
        /// </summary>
        public void Start()
        {
            ForceExposureChange(0, m_exposureSettingsBackup.FlashEnabled, m_exposureSettingsBackup.Lighting);
            CallRestartAutoExposure(m_exposureSettingsBackup);
        }
        #endregion


        #region Private methods
        private void ApplyAutoExposureIrisCommand(IrisCommand irisCommand)
        {
            switch (irisCommand.IrisCommandType)
            {
                case IrisCommandType.None:
                    break;
                case IrisCommandType.MoveAbsoluteFraction:
                    m_channelAdapter.MoveIrisAbsoluteFraction(irisCommand.Value);
                    break;
                case IrisCommandType.MoveRelativeFraction:
                    m_channelAdapter.MoveIrisRelativeFraction(irisCommand.Value);
                    break;
            }
        }

        private static bool AreSettingsValid(CameraExposureSettings exposureSettings, ExposureCapabilities capabilities)
        {
            bool result = exposureSettings.ExposureMode == ExposureMode.Default ||
                (exposureSettings.GainMax >= exposureSettings.GainMin &&
                 exposureSettings.ShutterTimeMax >= exposureSettings.ShutterTimeMin &&
                 IsGainValid(exposureSettings.Gain, capabilities) &&
                 IsGainValid(exposureSettings.GainMin, capabilities) &&
                 IsGainValid(exposureSettings.GainMax, capabilities) &&
                 IsShutterTimeValid(exposureSettings.ShutterTime, capabilities) &&
                 IsShutterTimeValid(exposureSettings.ShutterTimeMin, capabilities) &&
                 IsShutterTimeValid(exposureSettings.ShutterTimeMax, capabilities));

            return result;
        }

        private static bool IsGainValid(double gain, ExposureCapabilities capabilities)
        {
            return capabilities.MinGainCapability <= gain && gain <= capabilities.MaxGainCapability;
        }

        private static bool IsShutterTimeValid(double shutterTime, ExposureCapabilities capabilities)
        {
            return capabilities.MinExposureCapability <= shutterTime && shutterTime <= capabilities.MaxExposureCapability;
        }

        private void CallRestartAutoExposure(CameraExposureSettings exposureSettings)
        {
            AutoExposureRestartRequested?.Invoke(m_autoExposureSettings, exposureSettings, m_exposuresProgression?.GetAllExposures());

            if (m_channelAdapter.SupportsBuiltInAutoExposure && exposureSettings.ExposureMode != ExposureMode.Manual)
            {
                m_channelAdapter.StartBuiltInAutoExposure(m_autoExposureSettings, exposureSettings);
            }
        }

        private void ForceExposureChange(int exposureIndex, bool flashEnabled, LightingType lighting)
        {
            var prog = m_exposuresProgression;
            if (prog == null) return; // Start not called
            ExposureAndGain exposureAndGain = prog.GetExposureAndGain(exposureIndex);
            var flashFraction = flashEnabled ? 1.0 : 0;

            m_currentExposureIndex = exposureIndex;
            m_channelAdapter.ChangeExposure(exposureAndGain.ExposureTime.TotalMilliseconds, exposureAndGain.Gain.Decibels, flashFraction, exposureIndex);
            m_channelAdapter.SetLighting(lighting);
        }

        private void SetExposureConfiguration(CameraExposureSettings exposureSettings, bool saveBackup, bool apply)
        {
            try
            {
                if (saveBackup)
                {
                    m_exposureSettingsBackup = new CameraExposureSettings(exposureSettings);
                }

                CameraExposureSettings settings;
                if (exposureSettings.ExposureMode == ExposureMode.Default)
                {
                    settings = new CameraExposureSettings(m_defaultExposureSettings)
                    {
                        Iris = exposureSettings.Iris,
                        FlashEnabled = exposureSettings.FlashEnabled,
                        Lighting = exposureSettings.Lighting,
                    };
                }
                else
                {
                    settings = new CameraExposureSettings(exposureSettings);
                }

                // Force the default iris if it has not been set.
                if (settings.Iris < 0)
                {
                    settings.Iris = m_defaultExposureSettings.Iris;

                    if (settings.Iris < 0)
                    {
                        settings.Iris = 1.0;
                    }
                }

                var exposureStepFactor = m_autoExposureSettings.ExposureStepFactor;
                m_exposuresProgression = new ExposuresProgression(settings, exposureStepFactor);
                ExposureProgressionChanged?.Invoke();

                if (!apply)
                    return;

                ForceExposureChange(0, settings.FlashEnabled, settings.Lighting);
                m_channelAdapter.MoveIrisAbsoluteFraction(settings.Iris);

                CallRestartAutoExposure(settings);
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "Error when setting the exposure configuration.", ex);
            }
        }
        #endregion
    }
}
