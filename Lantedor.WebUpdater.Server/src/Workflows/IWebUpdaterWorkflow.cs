using Lantedor.WebUpdater.DataContracts;
using Lantedor.WebUpdater.DataContracts.Events;
using Lantedor.Updater.Shared;
using System.Collections.Generic;

namespace Lantedor.WebUpdater.Workflows
{
    /// <summary>
    /// WebUpdater workflow methods.
    /// </summary>
    public interface IWebUpdaterWorkflow
    {
        /// <summary>
        /// Add an event received by the client.
        /// </summary>
        void AddEvent(EventInfo eventInfo);

        /// <summary>
        /// Update state.
        /// </summary>
        State State
        {
            get;
        }

        /// <summary>
        /// Close webupdater from client.
        /// </summary>
        void ExitOnCompletion(bool fromPortal);

        /// <summary>
        /// Get all events.
        /// </summary>
        List<EventInfo> GetEvents();

        /// <summary>
        /// Try to resume the update from the client.
        /// </summary>
        void ResumeUpdate();

        /// <summary>
        /// Start updating and report to client.
        /// </summary>
        void StartUpdate(string host);

        /// <summary>
        /// Ping the webupdater.
        /// </summary>
        void Ping();
    }
}
