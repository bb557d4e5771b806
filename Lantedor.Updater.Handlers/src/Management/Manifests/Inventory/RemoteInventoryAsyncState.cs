/*
 * Holds the service and the RemoteInventory request that belong to one remote inventory call.
 */
using Lantedor.Updater.Handlers.HostHandlers;

namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    internal sealed class RemoteInventoryAsyncState
    {
        public RemoteUpdaterService RemoteUpdaterService { get; set; }
        public RemoteInventory Request { get; set; }
    }
}
