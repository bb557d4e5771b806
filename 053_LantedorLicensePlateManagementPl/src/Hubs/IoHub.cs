using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the input and output states that the IoWatcher reads. The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class IoHub : Hub
    {
        private static int s_connections;

        public IIoWatcher IoWatcher { get; set; }

        public override Task OnConnected()
        {
            Interlocked.Increment(ref s_connections);
            IoWatcher?.StartTimer();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (Interlocked.Decrement(ref s_connections) <= 0)
            {
                s_connections = 0;
                IoWatcher?.StopTimer();
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
