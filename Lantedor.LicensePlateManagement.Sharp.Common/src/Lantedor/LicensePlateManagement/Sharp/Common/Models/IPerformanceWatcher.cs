using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Models
{
    /// <summary>
    /// Watcher interface that takes care of updating the system performance and system performance issues.
    /// </summary>
    public interface IPerformanceWatcher : IDisposable
    {
        //// Methods
        ////-----------------------------

        /// <summary>
        /// Obtains the performance data
        /// </summary>
        /// <returns>System performance data.</returns>
        SystemPerformance GetSystemPerformance();

        /// <summary>
        /// Starts the performance watching timer
        /// </summary>
        void StartTimer();

        /// <summary>
        /// Stops the performance watching timer
        /// </summary>
        void StopTimer();
    }
}
