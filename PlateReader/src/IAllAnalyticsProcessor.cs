using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// IAllAnalyticsProcessor
    /// </summary>
    internal interface IAllAnalyticsProcessor : System.IDisposable
    {
        /// <summary>
        /// Add a callback to be automatically called on event AllAnalyticsDone.
        /// </summary>
        /// <param name="eventHandler"></param>
        void AddEventHandler(AllAnalyticsProcessor.RaiseAllAnalyticsDone eventHandler);

        /// <summary>
        /// Remove an event handler
        /// </summary>
        /// <param name="eventHandler"></param>
        void RemoveEventHander(AllAnalyticsProcessor.RaiseAllAnalyticsDone eventHandler);
        
        /// <summary>
        /// BeginAnalytic
        /// </summary>
        /// <param name="licensePlate"></param>
        void BeginAnalytic(LicensePlate licensePlate);
        
        /// <summary>
        /// Start analytic processing threads
        /// </summary>
        void StartAnalyticsThreads();

        /// <summary>
        /// Stops analytic processing thread.
        /// </summary>
        void StopAnalyticsThreads();

        /// <summary>
        /// Log analytic thread handlers on deadlock
        /// </summary>
        void LogDiagnosticOnDeadlock();
    }
}
