using System.Collections.Generic;
using System.Linq;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;

namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Coordinates the read activation in single read working mode.
    /// Plate reads can be triggered by input pin state changes or on user request. TriggerSingleRead() must be called in the latter case
    /// so that PlateReadTriggered event is raised.
    /// </summary>
    class SinglePlateReadCoordinator : PlateReadCoordinator
    {
        private readonly IInputPinPollingClient m_inputPollingClient;
        private readonly List<SingleReadTriggerConfiguration> m_singleTriggersConfig;

        /// <summary>
        /// Plate read is always active, whatever the exposure, because actual read activation is determined by seperate event handlers.
        /// </summary>
        public override bool PlateReadActive => true;

        /// <summary>
        /// Initializes a coordinator with input polling client and a given configuration.
        /// </summary>
        /// <param name="configuration">read mode configuration</param>
        /// <param name="inputPollingClient">input polling client subscribed to input state changes</param>
        public SinglePlateReadCoordinator(ReadModeConfiguration configuration, IInputPinPollingClient inputPollingClient)
            : base(configuration)
        {
            m_singleTriggersConfig = configuration.SingleReadTriggers;
            m_inputPollingClient = inputPollingClient;
            m_inputPollingClient.InputPinStateChanged += OnInputStateChanged;
            Logger.Log.LogInformation("Plate Reader", "SinglePlateReadCoordinator created");
        }

        /// <summary>
        /// Disposes the instance resources.
        /// This class is disposed by the Dispose() method implemented in the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing && m_inputPollingClient != null)
            {
                m_inputPollingClient.InputPinStateChanged -= OnInputStateChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Handle a input state change event indicating when a plate read should be activated or not.
        /// </summary>
        private void OnInputStateChanged(object sender, InputPinStateChangedEventArgs e)
        {
            var inputName = InputPinHelper.InputNumberToName(e.Number);
            var applicableSingleReadTriggers = m_singleTriggersConfig.FindAll(
                // FindAll selects only items that match the predicate
                // Trigger should be processed if:
                // - it is input trigger
                // - input name and state match trigger name and state
                t => t.SourceType == TriggerSourceType.Input && t.SourceName == inputName
                && t.InputState != null && t.InputState == e.State);
            var logMessage = string.Format("SinglePlateReadCoordinator: Input {0} is now {1}. {2} single reads trigger related ",
                inputName, e.State, applicableSingleReadTriggers.Count);
            Logger.Log.LogInformation("Plate Reader (Verbose)", logMessage);
            foreach (var trigger in applicableSingleReadTriggers)
            {
                logMessage = string.Format("Trigger single read on camera {0} : CaptureStartOffset:{1}, CaptureDuration:{2}, NoPlateFrameTime:{3}, UseLprImageAsContextImage:{4}",
                    trigger.LprCameraName, trigger.CaptureStartOffset, trigger.CaptureDuration, trigger.NoPlateFrameTime, trigger.UseLprImageAsContextImage);
                Logger.Log.LogInformation("Plate Reader (Verbose)", logMessage);
                var args = new PlateReadTriggeredEventArgs(trigger.CaptureStartOffset, trigger.CaptureDuration , trigger.NoPlateFrameTime, trigger.LprCameraName, trigger.UseLprImageAsContextImage);
                OnPlateReadTriggered(args);               
            }
        }

        /// <summary>
        /// Triggers a single read on a LPR camera.
        /// </summary>
        /// <param name="lprCameraName">name of the camera to be triggered</param>
        public override void TriggerSingleRead(string lprCameraName)
        {
            // Find PlateReadTriggeredEventArgs details corresponding to the camera name specified, for External source only
            var singleReadTriggerConfig =
                m_singleTriggersConfig.FirstOrDefault(s => s.LprCameraName == lprCameraName && s.SourceType == TriggerSourceType.External);

            var logMessage = string.Format("TriggerSingleRead on camera {0}", lprCameraName);
            Logger.Log.LogInformation("Plate Reader (Verbose)", logMessage);

            if (singleReadTriggerConfig == null)
            {
                // No external trigger was found in the configuration, use default values
                var defaultArgs = BuildDefaultPlateReadTriggeredEventArgs(lprCameraName);
                logMessage = string.Format("No external trigger configuration found, use default configuration: CaptureStartOffset:{0}, CaptureDuration:{1}, NoPlateFrameTime:{2}, UseLprImageAsContextImage:{3}",
                defaultArgs.CaptureStartOffset, defaultArgs.CaptureDuration, defaultArgs.NoPlateFrameTime, defaultArgs.UseLprImageAsContextImage);
                Logger.Log.LogInformation("Plate Reader (Verbose)", logMessage);
                // Trigger read on the specified lpr camera.
                OnPlateReadTriggered(defaultArgs);
                return;
            }

            // External trigger configuration was found for the specified camera
            logMessage = string.Format("Single read trigger configuration: CaptureStartOffset:{0}, CaptureDuration:{1}, NoPlateFrameTime:{2}, UseLprImageAsContextImage:{3}",
                    singleReadTriggerConfig.CaptureStartOffset, singleReadTriggerConfig.CaptureDuration, singleReadTriggerConfig.NoPlateFrameTime, singleReadTriggerConfig.UseLprImageAsContextImage);
            Logger.Log.LogInformation("Plate Reader (Verbose)", logMessage);

            var args = new PlateReadTriggeredEventArgs(singleReadTriggerConfig.CaptureStartOffset, singleReadTriggerConfig.CaptureDuration, singleReadTriggerConfig.NoPlateFrameTime, singleReadTriggerConfig.LprCameraName, singleReadTriggerConfig.UseLprImageAsContextImage);
            OnPlateReadTriggered(args);
        }

        private PlateReadTriggeredEventArgs BuildDefaultPlateReadTriggeredEventArgs(string lprCameraName)
        {
            // Using default values
            return new PlateReadTriggeredEventArgs(-500, 1000, 0, lprCameraName, false);
        }
    }
}
