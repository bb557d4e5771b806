using System;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Services
{
    /// <summary>
    /// The event arguments of the UpdateReadyEvent.
    /// This event is raised when:
    /// - both the UpdaterService and the WatchDog accepted to apply the update.
    /// - both the UpdaterService and the WatchDog finished their time window,
    /// which means that none of them wanted to apply the update and since the default is an update,
    /// the controller of the update can take the decision of whether to apply it or not (typically, the Provider)
    /// </summary>
    public sealed class UpdateReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the update that is supposed to be applied.
        /// </summary>
        public Update Update { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="update">The update</param>
        public UpdateReadyEventArgs(Update update)
        {
            Update = update;
        }
    }
}
