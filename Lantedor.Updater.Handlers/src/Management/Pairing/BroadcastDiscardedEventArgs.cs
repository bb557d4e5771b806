namespace Lantedor.Updater.Handlers.Management.Pairing
{
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using System;

    /// <summary>
    /// Managed when a broadcast response has been discarded.
    /// </summary>
    internal sealed class BroadcastDiscardedEventArgs : EventArgs
    {
        public MobileSharpHost MobileSharpHost { get; private set; }

        public BroadcastDiscardedEventArgs(MobileSharpHost mobileSharpHost)
        {
            MobileSharpHost = mobileSharpHost;
        }
    }
}
