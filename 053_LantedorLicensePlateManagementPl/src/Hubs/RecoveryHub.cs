using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the recovery events (RecoveryBestPlateReceived, RecoveryResetButtonTriggered, RecoveryTimeRemaining). The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class RecoveryHub : Hub
    {
        private static int s_connections;

        public IRecoverySubscriptionManager SubscriptionManager { get; set; }

        public override Task OnConnected()
        {
            Interlocked.Increment(ref s_connections);
            SubscriptionManager?.Subscribe();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            if (Interlocked.Decrement(ref s_connections) <= 0)
            {
                s_connections = 0;
                SubscriptionManager?.Unsubscribe();
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
