using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the speed estimation calibration events (CalibrationPlateReceived, CalibrationFinalized). The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class SpeedEstimationHub : WatcherHub<SpeedEstimationHub>
    {
        public ISpeedEstimationSubscriptionManager SubscriptionManager { get; set; }

        protected override void StartWatcher() => SubscriptionManager?.Subscribe();

        protected override void StopWatcher() => SubscriptionManager?.Unsubscribe();
    }
}
