/*
 * An upgrade run by the deployer changed status: the request it belongs to, the host and the
 * package (metadata) it was for, and the new status.
 */
using System;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Deployer
{
    public sealed class UpgradeStatusChangedEventArgs : EventArgs
    {
        public Host Host { get; set; }

        public ManifestMetadata Metadata { get; set; }

        public Guid RequestId { get; set; }

        public UpgradeStatus UpgradeStatus { get; set; }

        /// <summary>Set by a handler of the event when it could not take the new status into account.</summary>
        public bool Canceled { get; set; }
    }
}
