using System;
using QualaZo.LPR.Interface;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    /// <summary>
    /// Clean interface of the adapter class that wrappes LPR.dll functionalities.
    /// </summary>
    public interface IAnalyticAdapter : IDisposable
    {
        /// <summary>
        /// Returns analytic key used by this analytic adapter
        /// </summary>
        string AnalyticKey { get; }

        /// <summary>
        /// Returns queue length recommended by the processing scheduler.
        /// </summary>
        int RecommendedResultQueueLength { get; }
        
        /// <summary>
        /// BeginAnalytic on scheduler.
        /// </summary>
        /// <param name="licensePlate">The item to analyze.</param>
        /// <returns>The asynchronous result object associated with the operation.</returns>
        IAnalyticResult BeginAnalytic(AnalyticAsynctState licensePlate);

        /// <summary>
        /// Try to retrieve next analytic result from the scheduler.
        /// </summary>
        /// <param name="lprResult">The asynchronous analytic result object.</param>
        /// <returns>The analytic result item or null if calculation is not ready.</returns>
        bool EndAnalytic(IAnalyticResult lprResult);

        /// <summary>
        /// Log analytic scheduler's thread handlers on deadlock
        /// </summary>
        void LogDiagnosticOnDeadlock();
    }
}
