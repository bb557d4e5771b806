using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the plate reader's last activities that the LastActivitiesWatcher reads. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class LastActivitiesHub : Hub
    {
        private static int s_connections;

        public ILastActivitiesWatcher LastActivitiesWatcher { get; set; }

        public override Task OnConnected()
        {
            Interlocked.Increment(ref s_connections);
            LastActivitiesWatcher?.StartTimer();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (Interlocked.Decrement(ref s_connections) <= 0)
            {
                s_connections = 0;
                LastActivitiesWatcher?.StopTimer();
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
