using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the vehicle detection calibration progression (Status) that the VehicleDetectionCalibrationWatcher reports. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class VehicleDetectionCalibrationHub : WatcherHub<VehicleDetectionCalibrationHub>
    {
        public IVehicleDetectionCalibrationWatcher VehicleDetectionCalibrationWatcher { get; set; }

        protected override void StartWatcher() => VehicleDetectionCalibrationWatcher?.Start();

        protected override void StopWatcher() => VehicleDetectionCalibrationWatcher?.Stop();
    }
}
