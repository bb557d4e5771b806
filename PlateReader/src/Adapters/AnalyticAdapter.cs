/*
 * Wraps an analytic scheduler created at runtime from QualaZo.LPR.dll, so that one analytic can be
 * run on license plate images and its result written back to the plate under the adapter's key.
 * BeginAnalytic checks the plate and image, wraps the raw pixels and plate corners into scheduler
 * arguments, and starts the work with an AnalyticAsynctState as the async state. EndAnalytic takes
 * the finished result, gets the plate back from that state and stores the custom field it
 * produced. One AnalyticAsynctState is shared by all adapters working on the same plate, and it
 * records by analytic key which of them still owe a result.
 */
using System;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Factory;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    /// <summary>
    /// Instances are created with a key and handed to AnalyticProcessor, which calls BeginAnalytic
    /// and EndAnalytic in pairs through its result queue.
    /// </summary>
    internal sealed class AnalyticAdapter : IAnalyticAdapter
    {
        #region Properties

        /// <summary>
        /// Analytic key used by this adapter.
        /// </summary>
        public string AnalyticKey { get; }

        /// <summary>
        /// Returns queue length recommended by the processing scheduler.
        /// </summary>
        public int RecommendedResultQueueLength
        {
            // AllAnalyticsProcessor adds up this value across adapters to size its license plate
            // pool, so a larger recommendation here reserves more pooled plates.
            get { return ((IProcessingScheduler)m_analyticScheduler).RecommendedResultQueueLength; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="numberOfAgents"></param>
        /// <param name="config"></param>
        /// <param name="analyticKey">Key used to identify purpose of the analytic in the camera gui/driver and sending to clients.</param>
        /// <param name="log"></param>
        public AnalyticAdapter(int numberOfAgents, string config, string analyticKey, ILog log)
        {
            // The key is stored before the argument array is built because the scheduler receives
            // it too, and later the plate's custom field is stored under it.
            AnalyticKey = analyticKey;

            // The factory receives the values in this order, together with the library name.
            var argument = new object[] { numberOfAgents, config, AnalyticKey, log };

            m_analyticScheduler = ClassFactory<IAnalyticScheduler>.Create("QualaZo.LPR.dll", argument);
            if (m_analyticScheduler == null)
            {
                Log.LogError("Plate Reader", "ClassFactory returned null AnalyticScheduler object");
                // With a null scheduler the adapter still exists. Begin and End then return early
                // after logging, and LogDiagnosticOnDeadlock does nothing, but
                // RecommendedResultQueueLength is not guarded.
                return;
            }

            // These settings are applied only when the factory returned a scheduler.
            m_analyticScheduler.ThreadPriority = System.Threading.ThreadPriority.BelowNormal;
            m_analyticScheduler.ThrottleSleepTimeMilliseconds = 0;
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
                // The scheduler can be null if creation failed. Setting it to null afterwards
                // sends later Begin and End calls down their null-scheduler early return, and
                // LogDiagnosticOnDeadlock then does nothing.
                if (disposing && m_analyticScheduler != null)
                {
                    m_analyticScheduler.Dispose();
                    m_analyticScheduler = null;
                }

                m_disposed = true;
            }
        }

        ~AnalyticAdapter()
        {
            // The finalizer passes false, so it never touches the scheduler, which may already
            // have been finalized.
            Dispose(false);
        }

        #endregion

        #region Methods

        /// <summary>
        /// BeginAnalytic
        /// </summary>
        /// <param name="analyticAsynctState"></param>
        /// <returns></returns>
        public IAnalyticResult BeginAnalytic(AnalyticAsynctState analyticAsynctState)
        {
            // Only the plate is checked; the state object itself is used without a null check.
            var licensePlate = analyticAsynctState.LicensePlate;

            // A failed check returns null rather than throwing.
            // AnalyticProcessor.EnqueueForAnalytic logs that null and does not mark the plate as
            // waiting for this key.
            if (!CheckLicensePlateBeforBegin(licensePlate))
            {
                return null;
            }

            // Only width, height and data are passed, with no stride. This works because
            // CheckLicensePlateBeforBegin has already rejected any image whose Width differs from
            // its Stride.
            var analyticImageAdapter = new LprAdapter.SimpleImageAdapter(licensePlate.LprImage.Width, licensePlate.LprImage.Height, licensePlate.LprImage.Data);
            // For example, camera "Lane1", a timestamp and index 42 give "Lane1 <round-trip ISO
            // 8601 time> Index:42".
            analyticImageAdapter.Name = licensePlate.LprCameraName + " " + licensePlate.LprImage.Stamp.TimeStamp.ToString("o") + " Index:" + licensePlate.LprImage.Stamp.IndexStamp;

            var analyticArgument = new AnalyticArguments(analyticImageAdapter, licensePlate.WholePlateCornersInSourceImage);

            IAnalyticResult analyticResult;
            try
            {
                // The AnalyticAsynctState is passed as the async state, which lets EndAnalytic get
                // the plate back from the result's AsyncState.
                analyticResult = m_analyticScheduler.BeginAnalytic(analyticArgument, null, analyticAsynctState);
            }
            catch (Exception e)
            {
                // The exception is logged only at debug level and then rethrown.
                // AnalyticProcessor.EnqueueForAnalytic catches it and clears this key's waiting
                // flag.
                Log.LogDebug("Plate Reader", "BeginAnalytic AnalyticScheduler.BeginAnalytic failed with " + e.Message, e);
                throw;
            }

            if (analyticResult == null)
            {
                Log.LogError("Plate Reader", "m_analyticScheduler.BeginLpr returned null");
            }
            return analyticResult;
        }

        /// <summary>
        /// CheckLicensePlateBeforBegin
        /// </summary>
        /// <param name="licensePlate"></param>
        /// <returns></returns>
        private bool CheckLicensePlateBeforBegin(LicensePlate licensePlate)
        {
            // The null checks come first so that the later format checks can safely dereference
            // LprImage.
            if (licensePlate == null)
            {
                Log.LogError("Plate Reader", "BeginAnalytic called with null licensePlate");
                return false;
            }

            if (licensePlate.LprImage == null)
            {
                Log.LogError("Plate Reader", "BeginAnalytic called with null input image");
                return false;
            }

            if (licensePlate.WholePlateCornersInSourceImage == null)
            {
                Log.LogError("Plate Reader", "BeginAnalytic called with null WholePlateCorners");
                return false;
            }

            if (m_analyticScheduler == null)
            {
                Log.LogError("Plate Reader", "BeginAnalytic m_analyticScheduler == null!!!!");
                return false;
            }

            // The scheduler only accepts uncompressed, single-channel greyscale buffers whose rows
            // are tightly packed. For example, width 640 with stride 640 passes, while width 640
            // with stride 672 is rejected.
            if (licensePlate.LprImage.IsCompressed)
            {
                Log.LogError("Plate Reader", "BeginAnalytic called with lpr compressed image");
                return false;
            }

            if (licensePlate.LprImage.ColorFormat != ImageColorFormat.GreyScale)
            {
                Log.LogError("Plate Reader", "BeginAnalytic called with lpr non grayscale image");
                return false;
            }

            if (licensePlate.LprImage.Width != licensePlate.LprImage.Stride)
            {
                Log.LogError("Plate Reader", "BeginAnalytic called with lpr image's pitch != lpr image's width");
                return false;
            }
            return true;
        }

        /// <summary>
        /// EndAnalytic
        /// </summary>
        /// <param name="analyticResult"></param>
        /// <returns></returns>
        public bool EndAnalytic(IAnalyticResult analyticResult)
        {
            if (analyticResult == null)
            {
                return false;
            }

            // Any other kind of async state gives null here, so the call logs an error and returns
            // false.
            var analyticAsynctState = analyticResult.AsyncState as AnalyticAsynctState;
            var licensePlate = analyticAsynctState?.LicensePlate;
            if (licensePlate == null)
            {
                Log.LogError("Plate Reader", "EndAnalytic called with null licensePlate");
                return false;
            }

            if (m_analyticScheduler == null)
            {
                Log.LogError("Plate Reader", "EndAnalytic m_analyticScheduler == null!!!!");
                return false;
            }

            CustomField newCustomField;
            try
            {
                // If the scheduler throws, the plate is left unchanged and false is returned.
                // AnalyticProcessor.End ignores the returned bool.
                newCustomField = m_analyticScheduler.EndAnalytic(analyticResult);
            }
            catch (Exception e)
            {
                Log.LogError("Plate Reader", "EndAnalytic analyticScheduler.Endanalytic failed with " + e.Message, e);
                return false;
            }

            try
            {
                // A value equal to the not-processed sentinel leaves whatever value the plate
                // already holds for this key.
                if (newCustomField.Value != CustomField.NotProcessedCustomField.Value)
                {
                    licensePlate.UpdateCustomField(AnalyticKey, newCustomField);
                }
            }
            catch (Exception e)
            {
                Log.LogError("Plate Reader", "EndAnalytic UpdateValue failed with " + e.Message, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Log analytic scheduler's thread handlers on deadlock
        /// </summary>
        public void LogDiagnosticOnDeadlock()
        {
            // After Dispose or a failed creation the scheduler is null, so this call does nothing.
            m_analyticScheduler?.LogDiagnosticOnDeadlock();
        }

        #endregion

        #region fields

        private IAnalyticScheduler m_analyticScheduler;

        #endregion
    }
    #region Public Classes

    /// <summary>
    /// AnalyticAsynctState
    /// </summary>
    public class AnalyticAsynctState
    {
        #region fields

        /// <summary>
        /// This is the single plate shared by every analytic working on this state.
        /// </summary>
        public readonly LicensePlate LicensePlate;

        /// <summary>
        /// Maps each analytic key to whether a result for that key is still pending. A key that was
        /// never set counts as not waiting.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, bool> m_waitingForAnalytics =
            new System.Collections.Generic.Dictionary<string, bool>();

        #endregion

        #region constructor

        public AnalyticAsynctState(LicensePlate licensePlate)
        {
            LicensePlate = licensePlate;
        }

        #endregion

        /// <summary>
        /// AnalyticProcessor sets the flag to true after a successful begin and back to false when
        /// the result is taken or the begin fails.
        /// </summary>
        public void SetWaitingForAnalytic(string analyticKey, bool value)
        {
            m_waitingForAnalytics[analyticKey] = value;
        }

        /// <summary>
        /// Returns true while any key is still pending. An empty map, which happens when no
        /// analytic began, returns false, so the plate counts as done.
        /// </summary>
        public bool IsWaitingForAnalytic()
        {
            return System.Linq.Enumerable.Any(m_waitingForAnalytics.Values, x => x);
        }
    }
    #endregion
}
