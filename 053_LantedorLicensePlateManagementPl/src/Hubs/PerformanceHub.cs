using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the system performance (CpusUsage, CpuUsage, RamUsage, drive spaces, StorageInfo) that the PerformanceWatcher measures. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class PerformanceHub : Hub
    {
        private static int s_connections;

        public IPerformanceWatcher PerformanceWatcher { get; set; }

        public override Task OnConnected()
        {
            Interlocked.Increment(ref s_connections);
            PerformanceWatcher?.StartTimer();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (Interlocked.Decrement(ref s_connections) <= 0)
            {
                s_connections = 0;
                PerformanceWatcher?.StopTimer();
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
