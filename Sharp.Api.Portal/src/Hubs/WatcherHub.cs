using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// A hub whose watcher runs while at least one client is connected: started on each connection, stopped
    /// when the last one leaves. THub is the hub itself, so that each hub counts its own connections.
    /// </summary>
    public abstract class WatcherHub<THub> : Hub where THub : WatcherHub<THub>
    {
        private static int s_connections;

        protected abstract void StartWatcher();

        protected abstract void StopWatcher();

        public override Task OnConnected()
        {
            Interlocked.Increment(ref s_connections);
            StartWatcher();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (Interlocked.Decrement(ref s_connections) <= 0)
            {
                s_connections = 0;
                StopWatcher();
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
