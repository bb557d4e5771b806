using System;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;

namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Provides a static method for instantiating a coordinator according to a reading mode
    /// </summary>
    static class PlateReadCoordinatorFactory
    {
        /// <summary>
        /// Instantiates a coordinator according to a given configuration
        /// </summary>
        /// <param name="configuration">configuration used to build the coordinator</param>
        /// <param name="inputPinPollingClient">input pin polling client service</param>
        public static PlateReadCoordinator BuildPlateReadCoordinator(ReadModeConfiguration configuration, IInputPinPollingClient inputPinPollingClient)
        {
            var logMessage = $"Creating PlateReadCoordinator for reading mode '{configuration.ReadingMode}'";
            Logger.Log.LogInformation("Plate Reader", logMessage);
            switch (configuration.ReadingMode)
            {
                case ReadingMode.Conditional:
                    return new ConditionalPlateReadCoordinator(configuration, inputPinPollingClient);
                
                case ReadingMode.Single:
                    return new SinglePlateReadCoordinator(configuration, inputPinPollingClient);

                default:
                    // No need to check mode being continuous
                    return new ContinuousPlateReadCoordinator(configuration);
            }
        }
    }
}
