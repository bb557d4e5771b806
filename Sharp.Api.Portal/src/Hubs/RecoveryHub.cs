using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the recovery events (RecoveryBestPlateReceived, RecoveryResetButtonTriggered, RecoveryTimeRemaining). The watcher runs while at least one client is connected.
    /// </summary>
    [Authorize]
    public class RecoveryHub : WatcherHub<RecoveryHub>
    {
        public IRecoverySubscriptionManager SubscriptionManager { get; set; }

        protected override void StartWatcher() => SubscriptionManager?.Subscribe();

        protected override void StopWatcher() => SubscriptionManager?.Unsubscribe();
    }
}
