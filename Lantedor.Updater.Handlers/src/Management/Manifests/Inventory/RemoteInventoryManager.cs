/* The inventory of a scope's manifest on the remote updater services: one RemoteInventory each. */
using System;
using System.Collections.Generic;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    internal sealed class RemoteInventoryManager : RemoteManifestManager<InventoryResult, InventoryResults>
    {
        public RemoteInventoryManager(IProxy providerProxy) : base((results, result) => results.AddResults(result))
        {
        }

        public IAsyncResult BeginInventory(IList<RemoteUpdaterService> updaterServices, UpdateScope updateScope, AsyncCallback callback, object state)
        {
            return BeginSendAll(updaterServices, updateScope, callback, state);
        }

        public InventoryResults EndInventory(IAsyncResult asyncResult)
        {
            return EndSendAll(asyncResult);
        }

        protected override void Send(RemoteUpdaterService updaterService, Manifest manifest, Action<InventoryResult> received)
        {
            var remote = new RemoteInventory(updaterService.Host);
            remote.BeginSend(updaterService, manifest, ar => received(remote.EndSend(ar)), null);
        }
    }
}
