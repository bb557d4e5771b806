/*
 * Sends each license plate to every configured analytic and raises AllAnalyticsDoneEvent once none
 * of them still owes a result. AllAnalyticsProcessor takes a pooled plate, whose pool is sized
 * from the adapters' recommended queue lengths. It builds one AnalyticAsynctState for that plate
 * and hands it to one AnalyticProcessor per adapter. Each processor starts the work on its adapter
 * and puts the pending result into its own result queue. A single background thread visits the
 * processors in order and waits on each queue while the adapter writes values into the plate. When
 * the shared state shows nothing pending, the thread raises the event and returns the plate to the
 * pool. A normal stop drains the remaining queue entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Factory;
using QualaZo.Common.Utilities.FileWrapping;
using QualaZo.Common.Utilities.Threading;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Adapters;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.MFLPRU;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// AllAnalyticsProcessor
    /// </summary>
    internal class AllAnalyticsProcessor : IAllAnalyticsProcessor
    {
        #region Constants

        /// <summary>
        /// SourceName
        /// </summary>
        private const string SourceName = "Plate Reader";

        #endregion

        #region Fields

        /// <summary>
        /// m_analyticImagePool
        /// </summary>
        private readonly LicensePlatePool m_analyticImagePool;

        /// <summary>
        /// m_analyticsPostProcessingShouldStop
        /// </summary>
        private volatile bool m_analyticsPostProcessingShouldStop;

        /// <summary>
        /// m_analyticsList
        /// </summary>
        /// 
        private readonly IList<AnalyticProcessor> m_analyticsList = new List<AnalyticProcessor>();

        /// <summary>
        /// Used to log debug information
        /// </summary>
        private readonly ILowOverheadLogger m_lprLogger;

        /// <summary>
        /// Listens to analytic result. Used to issue the match.
        /// </summary>
        private Thread m_analyticsPostProcessingThread;

        #endregion

        #region Anayltic Event Handling

        /// <summary>
        /// The delegate prototype or required signature
        /// </summary>
        /// <param name="licensePlate"></param>
        public delegate void RaiseAllAnalyticsDone(LicensePlate licensePlate);

        /// <summary>
        /// This is the event that's raised when all analytics are finished processing.
        /// </summary>
        public event RaiseAllAnalyticsDone AllAnalyticsDoneEvent;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="analyticAdapters"></param>
        /// <param name="lprLogger"></param>
        public AllAnalyticsProcessor(IList<IAnalyticAdapter> analyticAdapters, ILowOverheadLogger lprLogger)
        {
            // The logger is stored even when there are no adapters, because the processors and
            // error paths share it.
            m_lprLogger = lprLogger;
            // With no adapters, the list stays empty and no pool is created. BeginAnalytic then
            // passes plates straight to the handlers, StartAnalyticsThreads returns early, and
            // Dispose skips the null pool.
            if (analyticAdapters.Count <= 0)
            {
                return;
            }

            foreach (var analyticAdapter in analyticAdapters)
            {
                m_analyticsList.Add(new AnalyticProcessor(analyticAdapter, lprLogger));
            }

            // The pool size is computed only after the processors exist, since it is their sum.
            // For example, two adapters recommending 4 and 6 give a pool of 10 plates.
            var maxLicensePlatePoolSize = GetMaxLicensePlatesQueueSize();
            m_analyticImagePool = new LicensePlatePool(maxLicensePlatePoolSize);
        }

        #endregion

        #region IDisposable Members

        private bool m_disposed;

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // The null-conditional is needed because the pool is never created when there
                    // are no adapters.
                    m_analyticImagePool?.Dispose();
                    
                    foreach (var analyticsProcessor in m_analyticsList)
                    {
                        analyticsProcessor.Dispose();
                    }
                }

                m_disposed = true;
            }
        }

        ~AllAnalyticsProcessor()
        {
            Dispose(false);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Add a callback to be automatically called on event AllAnalyticsDone.
        /// </summary>
        /// <param name="eventHandler"></param>
        public void AddEventHandler(RaiseAllAnalyticsDone eventHandler)
        {
            AllAnalyticsDoneEvent += eventHandler;
        }

        /// <summary>
        /// Remove an event handler
        /// </summary>
        /// <param name="eventHandler"></param>
        public void RemoveEventHander(RaiseAllAnalyticsDone eventHandler)
        {
            AllAnalyticsDoneEvent -= eventHandler;
        }

        /// <summary>
        /// BeginAnalytic
        /// </summary>
        /// <param name="licensePlate"></param>
        public void BeginAnalytic(LicensePlate licensePlate)
        {
            // With no analytics, handlers receive the caller's own plate unchanged and nothing is
            // pooled.
            if (m_analyticsList.Count == 0)
            {
                AllAnalyticsDoneEvent?.Invoke(licensePlate);
                return;
            }

            // When the pool is exhausted, the original plate is still handed to the handlers, but
            // without analytic values, so downstream processing is not blocked.
            var pooledLicensePlate = m_analyticImagePool.RequestPooledLicensePlate(licensePlate);
            if (pooledLicensePlate == null)
            {
                AllAnalyticsDoneEvent?.Invoke(licensePlate);
                const string error = "Not enough license plates to process analytic";
                Log.LogError(SourceName, error);
                m_lprLogger.LogErrorAndBackupOnce(error);
                return;
            }

            // One state is shared by all processors so that each can clear its own key's flag in
            // it. The plate is reported as done only when no flag remains true.
            var analyticAsyncState = new AnalyticAsynctState(pooledLicensePlate);
            foreach (var analyticsProcessor in m_analyticsList)
            {
                // A processor whose queue is full skips the plate without setting its flag, so
                // that analytic does not hold up completion.
                analyticsProcessor.Begin(analyticAsyncState);
            }
        }

        /// <summary>
        /// Start analytic post processing thread
        /// </summary>
        public void StartAnalyticsThreads()
        {
            // The stop flag is cleared before the empty-list check, so a start after
            // StopAnalyticsThreads lets a new loop run. A new thread is made only when none is
            // alive.
            m_analyticsPostProcessingShouldStop = false;

            if (m_analyticsList.Count == 0)
            {
                return;
            }
            
            if (m_analyticsPostProcessingThread == null || !m_analyticsPostProcessingThread.IsAlive)
            {
                m_analyticsPostProcessingThread = new Thread(AnalyticsPostProcessingLoop)
                {
                    Name = "LprCamera.AnalyticsPostProcessingLoop",
                    IsBackground = true,
                };
                m_analyticsPostProcessingThread.Start();
            }
        }

        /// <summary>
        /// Stops analytic processing thread.
        /// </summary>
        public void StopAnalyticsThreads()
        {
            // The loop may be blocked inside a Dequeue call with a -1 wait, so it can miss the
            // flag. In that case the thread gets 5000 ms to end, then is aborted and given another
            // 250 ms.
            m_analyticsPostProcessingShouldStop = true;

            if (m_analyticsPostProcessingThread == null)
            {
                return;
            }

            try
            {
                if (!m_analyticsPostProcessingThread.Join(5000))
                {
                    m_analyticsPostProcessingThread.Abort();
                    m_analyticsPostProcessingThread.Join(250);
                }
            }
            catch (Exception e)
            {
                Log.LogError(SourceName, "StopAnalyticThread exception.", e);
            }
            finally
            {
                // Clearing the reference lets the next StartAnalyticsThreads create a fresh
                // thread.
                m_analyticsPostProcessingThread = null;
            }
        }

        /// <summary>
        /// Log analytic thread handlers on deadlock
        /// </summary>
        public void LogDiagnosticOnDeadlock()
        {
            foreach (var analyticsProcessor in m_analyticsList)
            {
                analyticsProcessor.LogDiagnosticOnDeadlock();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// GetMaxLicensePlatesQueueSize
        /// </summary>
        /// <returns></returns>
        private int GetMaxLicensePlatesQueueSize()
        {
            // The result is the sum of each processor's recommended queue length, and it is zero
            // when the list is empty.
            var maxQueueSize = 0;
            foreach (var analyticProcessor in m_analyticsList)
            {
                maxQueueSize += analyticProcessor.GetMaxLicensePlatesQueueSize();
            }
            return maxQueueSize;
        }

        /// <summary>
        /// AnalyticsPostProcessingLoop
        /// </summary>
        private void AnalyticsPostProcessingLoop()
        {
            // Only the first exception in an unbroken run of failures is logged. One successful
            // pass resets the flag, so the next failure is logged again instead of flooding the
            // log while the loop keeps spinning.
            var errorLogged = false;
            var analyticsPostProcessingThreadAborted = false;
            while (!m_analyticsPostProcessingShouldStop)
            {
                try
                {
                    EndAnalytic();
                    errorLogged = false;
                }
                catch (ThreadAbortException)
                {
                    // An abort ends the loop and records that it happened, so the queues are not
                    // flushed on the aborted thread.
                    m_analyticsPostProcessingShouldStop = true;
                    analyticsPostProcessingThreadAborted = true;
                }
                catch (Exception e)
                {
                    if (!errorLogged)
                    {
                        errorLogged = true;
                        Log.LogError(SourceName, "AnalyticPostProcessingLoop error", e);
                    }
                }
            }

            if (!analyticsPostProcessingThreadAborted)
            {
                FlushQueues();
            }
        }

        /// <summary>
        /// EndAnalytic
        /// </summary>
        private void EndAnalytic()
        {
            // Each End waits for that processor's next result, so processors are drained in turn.
            // For a plate handled by analytics A and B, A's End leaves B's flag true and the loop
            // continues. B's End then clears the last flag, which raises the event.
            foreach (var analyticProcessor in m_analyticsList)
            {
                var analyticState = analyticProcessor.End();
                if (analyticState.IsWaitingForAnalytic())
                {
                    continue;
                }

                // The event is raised before the plate goes back to the pool, so handlers see it
                // before it can be reused.
                AllAnalyticsDoneEvent?.Invoke(analyticState.LicensePlate);
                m_analyticImagePool.RelinquishPooledImage(analyticState.LicensePlate);
            }
        }

        /// <summary>
        /// FlushQueues
        /// </summary>
        private void FlushQueues()
        {
            foreach (var analyticProcessor in m_analyticsList)
            {
                analyticProcessor.FlushQueue();
            }
        }

        #endregion
    }

    /// <summary>
    /// AnalyticProcessor
    /// </summary>
    internal class AnalyticProcessor : IDisposable
    {
        #region Constants

        /// <summary>
        /// DateTimeFormat
        /// </summary>
        private const string DateTimeFormat = "o";

        /// <summary>
        /// SourceName
        /// </summary>
        private const string SourceName = "Plate Reader";

        #endregion

        #region Fields

        /// <summary>
        /// m_analyticResultQueue
        /// </summary>
        private readonly ILprResultQueue<IAnalyticResult> m_analyticResultQueue;

        /// <summary>
        /// m_analyticAdapter
        /// </summary>
        private readonly IAnalyticAdapter m_analyticAdapter;

        /// <summary>
        /// Used to log debug information
        /// </summary>
        private readonly ILowOverheadLogger m_lprLogger;

        #endregion

        #region Constructors

        /// <summary>
        /// AnalyticProcessor
        /// </summary>
        /// <param name="analyticAdapter"></param>
        /// <param name="lprLogger"></param>
        public AnalyticProcessor(IAnalyticAdapter analyticAdapter, ILowOverheadLogger lprLogger)
        {
            m_analyticAdapter = analyticAdapter;
            // The queue comes from the factory with no arguments, and its capacity decides when
            // HasRoom turns false.
            m_analyticResultQueue = ClassFactory<ILprResultQueue<IAnalyticResult>>.Create("QualaZo.LPR.dll");
            m_lprLogger = lprLogger;
        }

        #endregion

        #region IDisposable Members

        private bool m_disposed;

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_analyticResultQueue.Dispose();
                }

                m_disposed = true;
            }
        }

        ~AnalyticProcessor()
        {
            Dispose(false);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// GetMaxLicensePlatesQueueSize
        /// </summary>
        /// <returns></returns>
        public int GetMaxLicensePlatesQueueSize()
        {
            return m_analyticAdapter.RecommendedResultQueueLength;
        }

        /// <summary>
        /// BeginAnalytic
        /// </summary>
        /// <param name="analyticAsynctState"></param>
        public void Begin(AnalyticAsynctState analyticAsynctState)
        {
            // With no room, the plate is dropped for this analytic only, and nothing is logged.
            if (!m_analyticResultQueue.HasRoom)
            {
                return;
            }

            // CheckIfLogIsActive is called here before IsSourceActive is read. End and
            // EnqueueForAnalytic read IsSourceActive without calling it again.
            m_lprLogger.CheckIfLogIsActive();
            if (m_lprLogger.IsSourceActive)
            {
                m_lprLogger.LogPerformance(
                    "BeginAnalytic " + m_analyticAdapter.AnalyticKey + ":               " + LogString(analyticAsynctState.LicensePlate));
            }

            EnqueueForAnalytic(analyticAsynctState);
        }

        /// <summary>
        /// EndAnalytic
        /// </summary>
        /// <returns></returns>
        public AnalyticAsynctState End()
        {
            // The result is disposed when the using block ends, after the adapter has written its
            // value into the plate. The returned state outlives it. Any exception thrown here
            // reaches the post-processing loop's catch.
            using (var analyticResult = m_analyticResultQueue.Dequeue(-1)) // Waits for the worker thread to complete.
            {
                if (analyticResult == null)
                {
                    throw new Exception("analyticResultQueue.Dequeue's " + m_analyticAdapter.AnalyticKey + 
                    	" returned null; Number of timeouts: " + m_analyticResultQueue.NumberOfDequeueTimeouts + 
                    	"number of iterations: " + m_analyticResultQueue.NumberOfDequeueIterations);
                }

                // Update the license plate object with the analytic's content 
                m_analyticAdapter.EndAnalytic(analyticResult);

                var analyticAsynctState = analyticResult.AsyncState as AnalyticAsynctState;
                var licensePlate = analyticAsynctState?.LicensePlate;
                if (licensePlate == null)
                {
                    throw new Exception("AnalyticProcessor.EndAnalytic called with null licensePlate");
                }

                // The flag is cleared before the timestamp check, so the key no longer counts as
                // pending even if that check throws.
                analyticAsynctState.SetWaitingForAnalytic(m_analyticAdapter.AnalyticKey, false);

                // A mismatch between the plate's timestamp and its image's timestamp means the
                // image was changed while the analytic was running. The exception goes to the loop
                // instead of returning the state.
                if (licensePlate.TimeStamp != licensePlate.LprImage.TimeStamp)
                {
                    throw new Exception("LprImage has been modified during Analytic processing.");
                }

                if (m_lprLogger.IsSourceActive)
                {
                    m_lprLogger.LogPerformance("EndAnalytic " + m_analyticAdapter.AnalyticKey +
                        ":                 " + LogString(licensePlate) +
                        " State = " + analyticResult.State +
                        " value = " + (licensePlate.GetAnalyticValue(m_analyticAdapter.AnalyticKey) ?? "null"));
                }

                // This only logs; the state is still returned and the result is still disposed.
                if (!analyticResult.IsCompleted)
                {
                    Log.LogError(SourceName, "AnalyticResult should not be disposed before completion");
                }

                return analyticAsynctState;
            }
        }

        /// <summary>
        /// FlushQueue
        /// </summary>
        public void FlushQueue()
        {
            try
            {
                IAnalyticResult queueElement;
                // Dequeue(0) takes whatever is ready without waiting, and stops at the first null.
                // Values are still written into plates, but flags are not cleared, the event is
                // not raised and plates are not returned to the pool.
                while ((queueElement = m_analyticResultQueue.Dequeue(0)) != null)
                {
                    m_analyticAdapter.EndAnalytic(queueElement);
                    queueElement.Dispose();
                }
            }
            catch (ThreadAbortException)
            {
                // do nothing
            }
            catch (Exception e)
            {
                Log.LogError(SourceName, "Exception when flushing " + m_analyticAdapter.AnalyticKey + " Analytic ResultQueue", e);
            }
        }

        /// <summary>
        /// Log analytic thread handlers on deadlock
        /// </summary>
        public void LogDiagnosticOnDeadlock()
        {
            m_analyticAdapter?.LogDiagnosticOnDeadlock();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// EnqueueForAnalytic
        /// </summary>
        /// <param name="analyticAsynctState"></param>
        private void EnqueueForAnalytic(AnalyticAsynctState analyticAsynctState)
        {
            try
            {
                // A null result from the adapter leaves this key's flag unset, so the plate is not
                // held waiting on this analytic.
                var analyticResult = m_analyticAdapter.BeginAnalytic(analyticAsynctState);

                if (analyticResult == null)
                {
                    Log.LogError(SourceName, "AnalyticAdapter.BeginAnalytic " + m_analyticAdapter.AnalyticKey + " returned null");
                }
                else
                {
                    // The flag is set before Enqueue so that the post-processing thread, which
                    // clears it after dequeuing, can never run before it is set and leave it stuck
                    // on true.
                    analyticAsynctState.SetWaitingForAnalytic(m_analyticAdapter.AnalyticKey, true);
                }

                m_analyticResultQueue.Enqueue(analyticResult, -1);
            }
            catch (Exception e)
            {
                // This covers the adapter's rethrow and enqueue failures, so the plate never waits
                // on an analytic that was never queued.
                analyticAsynctState.SetWaitingForAnalytic(m_analyticAdapter.AnalyticKey, false);
                Log.LogError(SourceName, "Failed to begin Anayltic " + m_analyticAdapter.AnalyticKey, e);
            }

            if (m_lprLogger.IsSourceActive)
            {
                m_lprLogger.LogPerformance(
                    "Enqueued Analytic " + m_analyticAdapter.AnalyticKey + ":               " + LogString(analyticAsynctState.LicensePlate));
            }
        }

        /// <summary>
        /// LogString
        /// </summary>
        /// <param name="licensePlate"></param>
        /// <returns></returns>
        private static string LogString(LicensePlate licensePlate)
        {
            return LogString(licensePlate, licensePlate.LprImage);
        }

        /// <summary>
        /// LogString
        /// </summary>
        /// <param name="licensePlate"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        private static string LogString(LicensePlate licensePlate, RawImage image)
        {
            var dataHandlerHashCode = licensePlate.UniqueId;
            // "d2" pads the identifier to at least two digits, so 7 becomes "07".
            return "licensePlate UniqueId = " + dataHandlerHashCode.ToString("d2") +
                LogString(image.Stamp);
        }

        /// <summary>
        /// LogString
        /// </summary>
        /// <param name="stamp"></param>
        /// <returns></returns>
        private static string LogString(ImageStamp stamp)
        {
            // For example, index 42 gives "000042", a missing index gives "?", and the timestamp
            // uses the round-trip "o" format.
            return " image index = " + (stamp.IndexStamp.HasValue ? stamp.IndexStamp.Value.ToString("d6") : "?") +
                   " image timestamp = " + stamp.TimeStamp.ToString(DateTimeFormat);
        }

        #endregion
    }
}
