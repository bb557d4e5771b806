using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Coordinates the read activation in continuous working mode.
    /// Read is always activated
    /// </summary>
    class ContinuousPlateReadCoordinator : PlateReadCoordinator
    {
        /// <summary>
        /// Initializes the coordinator; nothing to do here since read always activated
        /// </summary>
        /// <param name="configuration">continuous read configuration</param>
        public ContinuousPlateReadCoordinator(ReadModeConfiguration configuration)
            : base(configuration)
        {
            Logger.Log.LogInformation("Plate Reader", "ContinuousPlateReadCoordinator created");       
        }

        /// <summary>
        /// Plate read is always activated, whatever the exposure.
        /// </summary>
        public override bool PlateReadActive => true;
    }
}
