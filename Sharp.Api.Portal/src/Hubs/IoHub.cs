using Lantedor.LicensePlateManagement.PlateReader.WebService.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the input and output states that the IoWatcher reads. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class IoHub : WatcherHub<IoHub>
    {
        public IIoWatcher IoWatcher { get; set; }

        protected override void StartWatcher() => IoWatcher?.StartTimer();

        protected override void StopWatcher() => IoWatcher?.StopTimer();
    }
}
