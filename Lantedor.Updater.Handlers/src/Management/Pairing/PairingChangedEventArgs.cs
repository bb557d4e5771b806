/*
 * Carries a host and whether it connected or disconnected for pairing change events; both values
 * are set once in the constructor and are read-only afterwards.
 */
using System;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Pairing
{
    public sealed class PairingChangedEventArgs : EventArgs
    {
        public PairingChangedEventArgs(Host host, bool connected)
        {
            Host = host;
            Connected = connected;
        }

        public Boolean Connected { get; private set; }

        public Host Host { get; private set; }
    }
}
