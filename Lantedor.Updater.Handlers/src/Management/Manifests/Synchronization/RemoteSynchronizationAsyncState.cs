/*
 * Holds the service, the RemoteSynchronization request and the manifest that belong to one remote
 * synchronization call.
 */
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Manifests.Synchronization
{
    internal sealed class RemoteSynchronizationAsyncState
    {
        public RemoteUpdaterService RemoteUpdaterService { get; set; }
        public RemoteSynchronization Request { get; set; }
        public Manifest Manifest { get; set; }
    }
}
