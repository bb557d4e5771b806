namespace Lantedor.Updater.Handlers.Management.Pairing
{
    using System;
    using Lantedor.Updater.Handlers.HostHandlers;

    /// <summary>
    /// Managed when a role has been discarded for the current pairing host.
    /// </summary>
    internal sealed class ConnectionDiscardedEventArgs : EventArgs
    {
        public RemoteUpdaterService RemoteUpdaterService { get; private set; }

        public ConnectionDiscardedEventArgs(RemoteUpdaterService remoteUpdaterService)
        {
            RemoteUpdaterService = remoteUpdaterService;
        }
    }
}
