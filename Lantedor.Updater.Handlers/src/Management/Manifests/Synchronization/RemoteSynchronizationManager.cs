/* The synchronization of a scope's manifest on the remote updater services: one RemoteSynchronization each. */
using System;
using System.Collections.Generic;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Manifests.Synchronization
{
    internal sealed class RemoteSynchronizationManager : RemoteManifestManager<SynchronizationResult, SynchronizationResults>
    {
        public RemoteSynchronizationManager(IProxy providerProxy) : base((results, result) => results.AddResults(result))
        {
        }

        public IAsyncResult BeginSynchronization(IList<RemoteUpdaterService> updaterServices, UpdateScope updateScope, AsyncCallback callback, object state)
        {
            return BeginSendAll(updaterServices, updateScope, callback, state);
        }

        public SynchronizationResults EndSynchronization(IAsyncResult asyncResult)
        {
            return EndSendAll(asyncResult);
        }

        protected override void Send(RemoteUpdaterService updaterService, Manifest manifest, Action<SynchronizationResult> received)
        {
            var remote = new RemoteSynchronization(updaterService.Host);
            remote.BeginSend(updaterService, manifest, ar => received(remote.EndSend(ar)), null);
        }
    }
}
