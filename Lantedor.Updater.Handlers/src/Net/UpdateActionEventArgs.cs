/*
 * The user's answer to an update, as the application's callback gives it: apply the update of the
 * given context to the hosts, or roll back an application type on the hosts.
 */
using System;
using System.Collections.Generic;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Net
{
    internal sealed class UpdateActionEventArgs : EventArgs
    {
        public UpdateActionEventArgs(Guid contextId, ICollection<Host> hosts, ApplicationType applicationType)
        {
            ContextId = contextId;
            Hosts = hosts;
            ApplicationType = applicationType;
        }

        public ApplicationType ApplicationType { get; private set; }

        public Guid ContextId { get; private set; }

        public ICollection<Host> Hosts { get; private set; }
    }
}
