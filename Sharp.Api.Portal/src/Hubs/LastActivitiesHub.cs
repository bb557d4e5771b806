using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the plate reader's last activities that the LastActivitiesWatcher reads. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class LastActivitiesHub : WatcherHub<LastActivitiesHub>
    {
        public ILastActivitiesWatcher LastActivitiesWatcher { get; set; }

        protected override void StartWatcher() => LastActivitiesWatcher?.StartTimer();

        protected override void StopWatcher() => LastActivitiesWatcher?.StopTimer();
    }
}
