using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the vehicle detection calibration progression (Status) that the VehicleDetectionCalibrationWatcher reports. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class VehicleDetectionCalibrationHub : Hub
    {
        private static int s_connections;

        public IVehicleDetectionCalibrationWatcher VehicleDetectionCalibrationWatcher { get; set; }

        public override Task OnConnected()
        {
            Interlocked.Increment(ref s_connections);
            VehicleDetectionCalibrationWatcher?.Start();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (Interlocked.Decrement(ref s_connections) <= 0)
            {
                s_connections = 0;
                VehicleDetectionCalibrationWatcher?.Stop();
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
