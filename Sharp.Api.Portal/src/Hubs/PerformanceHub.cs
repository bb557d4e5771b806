using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the system performance (CpusUsage, CpuUsage, RamUsage, drive spaces, StorageInfo) that the PerformanceWatcher measures. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class PerformanceHub : WatcherHub<PerformanceHub>
    {
        public IPerformanceWatcher PerformanceWatcher { get; set; }

        protected override void StartWatcher() => PerformanceWatcher?.StartTimer();

        protected override void StopWatcher() => PerformanceWatcher?.StopTimer();
    }
}
