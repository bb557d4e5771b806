// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the analytic launcher of one camera. Frames
// given to Analyze are read in order on the launcher's own thread (at most MinimumQueueLength
// waiting or in process; a frame beyond that is dropped and relinquished at once). Each read raises
// FrameAnalyticsDone; the read strategy then follows each plate text over the frames and raises
// VehicleAnalyticsDone with its best read when the plate is gone, and every frame is relinquished
// (ObjectRelinquished) once nothing holds it any more.
using System;
using System.Collections.Generic;
using System.Threading;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;

namespace QualaZo.LPR.Interop
{
    internal sealed class AnalyticLauncher : IAnalyticLauncher
    {
        private const int ProcessingQueueLength = 2;

        private readonly LprScheduler m_scheduler;
        private readonly int m_cameraId;
        private readonly string m_cameraName;
        private readonly ILog m_log;
        private readonly MultiReadStrategy m_readStrategy;
        private readonly Queue<KeyValuePair<LprArguments, object>> m_pending = new Queue<KeyValuePair<LprArguments, object>>();
        private readonly Thread m_worker;
        private int m_inProcess;
        private bool m_disposed;

        public AnalyticLauncher(LprScheduler scheduler, int cameraId, string cameraName, IReadOnlyList<string> analyticKeys, ILog log)
        {
            m_scheduler = scheduler;
            m_cameraId = cameraId;
            m_cameraName = cameraName;
            m_log = log;
            m_readStrategy = new MultiReadStrategy(cameraName, analyticKeys, RaiseVehicleAnalyticsDone, state => RaiseObjectRelinquished(RelinquishReason.EndOfProcessing, state));
            m_worker = new Thread(Run) { IsBackground = true, Name = "LPR launcher " + cameraName };
            m_worker.Start();
        }

        public event EventHandler<FrameAnalyticsEventArgs> FrameAnalyticsDone;
        public event EventHandler<VehicleAnalyticsEventArgs> VehicleAnalyticsDone;
        public event EventHandler<ResultWithAsyncState<RelinquishReason>> ObjectRelinquished;

        public IMultiReadStrategy ReadStrategy => m_readStrategy;

        public int MinimumQueueLength => ProcessingQueueLength;

        public bool HasRoom
        {
            get { lock (m_pending) { return m_pending.Count + m_inProcess < ProcessingQueueLength; } }
        }

        public bool IsProcessingQueueFull => !HasRoom;

        public CameraOrientation CameraOrientation { get; private set; }

        public IPlateInfoAssociatedImageFetcher ImageFetcher { get; private set; }

        public SpeedEstimationInitializationParameters SpeedEstimationParameters { get; private set; }

        public void Analyze(LprArguments args, object asyncState)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }
            lock (m_pending)
            {
                if (m_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                if (m_pending.Count + m_inProcess < ProcessingQueueLength)
                {
                    m_pending.Enqueue(new KeyValuePair<LprArguments, object>(args, asyncState));
                    Monitor.PulseAll(m_pending);
                    return;
                }
            }
            RaiseObjectRelinquished(RelinquishReason.FrameDropped, asyncState);
        }

        public void ConfigureRelativeMotion(CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher)
        {
            CameraOrientation = cameraOrientation;
            ImageFetcher = imageFetcher;
        }

        public void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters)
        {
            SpeedEstimationParameters = initializationParameters;
        }

        public void LogDiagnosticOnDeadlock()
        {
            lock (m_pending)
            {
                m_log?.LogDebug("LPR Launcher", string.Format("Camera {0} ({1}): {2} frames waiting, {3} in process, {4} held by the read strategy.",
                    m_cameraId, m_cameraName, m_pending.Count, m_inProcess, m_readStrategy.HeldFrameCount), null);
            }
        }

        public void Dispose()
        {
            lock (m_pending)
            {
                m_disposed = true;
                Monitor.PulseAll(m_pending);
            }
        }

        private void Run()
        {
            while (true)
            {
                KeyValuePair<LprArguments, object> frame;
                lock (m_pending)
                {
                    while (m_pending.Count == 0 && !m_disposed)
                    {
                        Monitor.Wait(m_pending);
                    }
                    if (m_disposed)
                    {
                        return;
                    }
                    frame = m_pending.Dequeue();
                    m_inProcess++;
                }

                try
                {
                    Process(frame.Key, frame.Value);
                }
                catch (Exception exception)
                {
                    m_log?.LogError("LPR Launcher", "Reading a frame failed.", exception);
                }
                finally
                {
                    lock (m_pending)
                    {
                        m_inProcess--;
                    }
                }
            }
        }

        private void Process(LprArguments args, object asyncState)
        {
            ImageInfo imageInfo;
            try
            {
                imageInfo = m_scheduler.Read(args);
            }
            catch (Exception exception)
            {
                m_log?.LogError("LPR Launcher", "Reading a frame failed.", exception);
                imageInfo = new ImageInfo(null) { FailureReason = exception.Message };
            }
            var result = new FrameLprResult(asyncState);
            result.Complete(imageInfo);

            try
            {
                FrameAnalyticsDone?.Invoke(this, new FrameAnalyticsEventArgs { Arguments = args, AsyncResult = result, PlateInfo = imageInfo.PlateInfo });
            }
            catch (Exception exception)
            {
                m_log?.LogError("LPR Launcher", "A FrameAnalyticsDone listener failed.", exception);
            }

            m_readStrategy.AddFrame(imageInfo, args.TimeStamp, asyncState);
        }

        private void RaiseVehicleAnalyticsDone(VehicleAnalyticsEventArgs args)
        {
            try
            {
                VehicleAnalyticsDone?.Invoke(this, args);
            }
            catch (Exception exception)
            {
                m_log?.LogError("LPR Launcher", "A VehicleAnalyticsDone listener failed.", exception);
            }
        }

        private void RaiseObjectRelinquished(RelinquishReason reason, object asyncState)
        {
            try
            {
                ObjectRelinquished?.Invoke(this, new ResultWithAsyncState<RelinquishReason>(reason, asyncState));
            }
            catch (Exception exception)
            {
                m_log?.LogError("LPR Launcher", "An ObjectRelinquished listener failed.", exception);
            }
        }
    }
}
