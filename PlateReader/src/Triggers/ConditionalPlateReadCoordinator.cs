using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;

namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Coordinates the read activation in conditional read working mode.
    /// Subscribes to input pin state change event and determines whether the read is activated or not.
    /// </summary>
    class ConditionalPlateReadCoordinator : PlateReadCoordinator
    {
        private readonly ConditionalReadConfiguration m_config;
        private readonly IInputPinPollingClient m_inputPollingClient;

        /// <summary>
        /// Initializes the coordinator based on the input pin polling client.
        /// </summary>
        /// <param name="configuration">conditional read configuration</param>
        /// <param name="inputPollingClient">input polling client</param>
        public ConditionalPlateReadCoordinator(ReadModeConfiguration configuration, IInputPinPollingClient inputPollingClient)
            : base(configuration)
        {
            m_config = configuration.ConditionalReadConfiguration;
            m_inputPollingClient = inputPollingClient;
            m_inputPollingClient.InputPinStateChanged += OnInputStateChanged;

            // Initial state
            m_plateReadActive = m_inputPollingClient.GetInputPinState(InputPinHelper.InputNameToNumber(m_config.InputName)) == m_config.InputState;
            var logMessage = string.Format("ConditionalPlateReadCoordinator : Plate read activated when input {0} is {1}", m_config.InputName, m_config.InputState);
            Logger.Log.LogInformation("Plate Reader", logMessage);
        }

        /// <summary>
        /// Plate read is activated only while the input state matches the configured state.
        /// </summary>
        public override bool PlateReadActive => m_plateReadActive;

        /// The plate read is activated only during exposures while UseInput state is consistent with the configured state
        private bool m_plateReadActive = true;

        /// <summary>
        /// This class is disposed by the Dispose() method implemented in the base class.
        /// Derived class can dispose managed resources by overriding this method and should call the base class Dispose()
        /// to dispose base class managed resources. 
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(Disposed)
            {
                return;
            }

            if(disposing && m_inputPollingClient != null)
            {
                m_inputPollingClient.InputPinStateChanged -= OnInputStateChanged;
            }

            base.Dispose(disposing);
        }

        private void OnInputStateChanged(object sender, InputPinStateChangedEventArgs e)
        {
            var inputName = InputPinHelper.InputNumberToName(e.Number);
            if (m_config.InputName == inputName && m_plateReadActive != (m_config.InputState == e.State))
            {
                // Plate read activate state change (normal during exposure)
                m_plateReadActive = m_config.InputState == e.State;
                var logMessage = string.Format("ConditionalPlateReadCoordinator: Input {0} is now {1}. PlateReadActive = {2}",
                    inputName, e.State, m_plateReadActive);
                Logger.Log.LogInformation("Plate Reader (Verbose)", logMessage);
                OnPlateReadActiveChanged(m_plateReadActive);
            }
        }
    }
}
