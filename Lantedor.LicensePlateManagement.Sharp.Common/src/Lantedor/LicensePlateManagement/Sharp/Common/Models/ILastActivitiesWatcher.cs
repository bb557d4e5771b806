using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Models
{
    /// <summary>
    /// Watcher interface that takes care of updating the LAST ACTIVITIES.
    /// </summary>
    public interface ILastActivitiesWatcher : IDisposable
    {
        //// Methods
        ////-----------------------------

        /// <summary>
        /// Obtains the performance data for the last activities.
        /// </summary>
        /// <returns>Performance data for the last activities.</returns>
        LastActivities GetLastActivities();

        /// <summary>
        /// Starts the watching timer
        /// </summary>
        void StartTimer();

        /// <summary>
        /// Stops the watching timer
        /// </summary>
        void StopTimer();
    }
}
