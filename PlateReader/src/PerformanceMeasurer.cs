/*
 * Tracks plate-reader throughput in two ways: Windows performance counters, each bumped together
 * with its matching "Total" instance, and two internal rates computed over windows of 50 events.
 * CreatePerformanceCounters should run before the On callbacks that feed the counters. Any counter
 * failure switches counter updates off for good, while the internal rates keep working.
 * OnLicensePlateOutOfLpr feeds the read and attempted counts, whose setters turn every 50th count
 * into a per-second rate that GetRate returns.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using QualaZo.Common.Utilities.Time;
using System;
using System.ComponentModel;
using System.Diagnostics;
using PlateReaderPerformanceCounterFactory = QualaZo.Common.Objects.PlateReader.Interface.PlateReaderPerformanceCounterFactory;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal class PerformanceMeasurer
    {
        /// <summary>
        /// Samples the per-instance frames counter; returns 0 when the counters were never created
        /// or were cleared.
        /// </summary>
        public float FramePerSecond => FpsCounter?.NextValue() ?? 0;

        /// <summary>
        /// Frames per second over the latest 50 completed frames; stays 0 until the first window of
        /// 50 finishes.
        /// </summary>
        private double AttemptedRate
        {
            get
            {
                lock (m_lockAttemptedRate)
                {
                    return m_attemptedRate;
                }
            }
        }

        private PerformanceCounter BestPlatePerSecondCounter
        {
            get;
            set;
        }

        private PerformanceCounter BestPlatePerSecondCounterTotal
        {
            get;
            set;
        }

        private PerformanceCounter FpsCounter
        {
            get;
            set;
        }

        private PerformanceCounter FpsCounterTotal
        {
            get;
            set;
        }

        private PerformanceCounter LiveReadPerSecondCounter
        {
            get;
            set;
        }

        private PerformanceCounter LiveReadPerSecondCounterTotal
        {
            get;
            set;
        }

        /// <summary>
        /// When the count reaches 50, the setter stops the timer and converts the elapsed
        /// milliseconds to seconds. It stores 50 divided by those seconds as the rate, resets the
        /// count and restarts the timer. For example 50 frames in 2500 ms gives 50 / 2.5 = 20 per
        /// second; a zero elapsed time yields 0 instead of dividing by zero.
        /// </summary>
        private int NumFramesAttempted
        {
            get
            {
                lock (m_lockAttemptedRate)
                {
                    return m_numFramesAttempted;
                }
            }
            set
            {
                lock (m_lockAttemptedRate)
                {
                    m_numFramesAttempted = value;

                    if (m_numFramesAttempted == NumFramesToComputeFps)
                    {
                        m_fpsAttemptedTimer.Stop();

                        double seconds = m_fpsAttemptedTimer.TimeSpan.TotalMilliseconds / 1000.0;
                        m_numFramesAttempted = 0;
                        m_attemptedRate = seconds <= 0 ? 0 : NumFramesToComputeFps / seconds;

                        m_fpsAttemptedTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Works like NumFramesAttempted but for valid reads, under its own lock and timer so the
        /// two rates never block each other.
        /// </summary>
        private int NumFramesRead
        {
            get
            {
                lock (m_lockReadRate)
                {
                    return m_numFramesRead;
                }
            }
            set
            {
                lock (m_lockReadRate)
                {
                    m_numFramesRead = value;

                    if (m_numFramesRead == NumFramesToComputeFps)
                    {
                        m_fpsReadTimer.Stop();

                        double seconds = m_fpsReadTimer.TimeSpan.TotalMilliseconds / 1000.0;
                        m_numFramesRead = 0;
                        m_readRate = seconds <= 0 ? 0 : NumFramesToComputeFps / seconds;

                        m_fpsReadTimer.Start();
                    }
                }
            }
        }

        private PerformanceCounter ProcessingStartedPerSecondCounter
        {
            get;
            set;
        }

        private PerformanceCounter ProcessingStartedPerSecondCounterTotal
        {
            get;
            set;
        }

        private double ReadRate
        {
            get
            {
                lock (m_lockReadRate)
                {
                    return m_readRate;
                }
            }
        }

        public void OnBestRead()
        {
            IncrementCounter(BestPlatePerSecondCounter, BestPlatePerSecondCounterTotal);
        }

        public void OnProcessingStarted()
        {
            IncrementCounter(ProcessingStartedPerSecondCounter, ProcessingStartedPerSecondCounterTotal);
        }

        /// <summary>
        /// Each completed frame adds one to the FPS counters; the live-read counters rise by the
        /// plate count, and not at all when it is zero or negative.
        /// </summary>
        public void OnProcessingCompleted(int numberOfPlates)
        {
            IncrementCounter(FpsCounter, FpsCounterTotal);
            if (numberOfPlates > 0)
            {
                IncrementCounterBy(LiveReadPerSecondCounter, LiveReadPerSecondCounterTotal, numberOfPlates);
            }
        }

        public void OnLicensePlateOutOfLpr(bool isValidRead, ILprResult lprResult)
        {
            if (isValidRead)
            {
                // The outer lock makes the read, increment and write one step so concurrent calls
                // cannot lose a count; the setter's inner lock on the same object re-enters,
                // because C# locks are reentrant on one thread.
                lock (m_lockReadRate)
                {
                    // Wraps to 0 at int.MaxValue instead of overflowing.
                    NumFramesRead = NumFramesRead == int.MaxValue ? 0 : NumFramesRead + 1;
                }
            }

            // Only completed results count as attempts, whether or not the read was valid.
            if (lprResult.State == ProcessResultState.ProcessingCompleted)
            {
                lock (m_lockAttemptedRate)
                {
                    NumFramesAttempted = NumFramesAttempted == int.MaxValue ? 0 : NumFramesAttempted + 1;
                }
            }
        }

        /// <summary>
        /// Also turns counter updates off; nothing here turns them back on, so every later
        /// increment is skipped.
        /// </summary>
        public void ClearPerformanceCounters()
        {
            m_canMonitorPerformance = false;

            BestPlatePerSecondCounter = null;
            ProcessingStartedPerSecondCounter = null;
            FpsCounter = null;
            LiveReadPerSecondCounter = null;

            BestPlatePerSecondCounterTotal = null;
            ProcessingStartedPerSecondCounterTotal = null;
            FpsCounterTotal = null;
            LiveReadPerSecondCounterTotal = null;
        }

        /// <summary>
        /// Opens one set of counters named after this instance and a matching set for the shared
        /// "Total" instance. If any counter cannot be opened, all are dropped and monitoring is
        /// disabled, so a half-built set is never used; other exception types propagate.
        /// </summary>
        public void CreatePerformanceCounters(string name)
        {
            try
            {
                BestPlatePerSecondCounter = PlateReaderPerformanceCounterFactory.GetBestPlatePerSecondCounter(false, name);
                ProcessingStartedPerSecondCounter = PlateReaderPerformanceCounterFactory.GetProcessingStartedPerSecondCounter(false, name);
                FpsCounter = PlateReaderPerformanceCounterFactory.GetFpsCounter(false, name);
                LiveReadPerSecondCounter = PlateReaderPerformanceCounterFactory.GetLiveReadPerSecondCounter(false, name);

                BestPlatePerSecondCounterTotal = PlateReaderPerformanceCounterFactory.GetBestPlatePerSecondCounter(false, "Total");
                ProcessingStartedPerSecondCounterTotal = PlateReaderPerformanceCounterFactory.GetProcessingStartedPerSecondCounter(false, "Total");
                FpsCounterTotal = PlateReaderPerformanceCounterFactory.GetFpsCounter(false, "Total");
                LiveReadPerSecondCounterTotal = PlateReaderPerformanceCounterFactory.GetLiveReadPerSecondCounter(false, "Total");
            }
            catch (InvalidOperationException exception)
            {
                ClearPerformanceCounters();
                Log.LogWarning(SourceName, $"Unable to monitor All performance: disabling, InvalidOperationException:{exception.Message}", exception);
            }
            catch (Win32Exception w32Exception)
            {
                ClearPerformanceCounters();
                Log.LogWarning(SourceName, $"Unable to monitor All performance: disabling, Win32Exception:{w32Exception.Message}", w32Exception);
            }
        }

        /// <summary>
        /// Returns the rate from the last completed window; any RateType other than Attempted or
        /// Read yields 0.
        /// </summary>
        public double GetRate(RateType rate)
        {
            switch (rate)
            {
                case RateType.Attempted:
                    return AttemptedRate;
                case RateType.Read:
                    return ReadRate;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Bumps the instance counter and then the total. The first InvalidOperationException or
        /// Win32Exception disables all later updates; if only the total fails, the instance counter
        /// keeps its increment.
        /// </summary>
        private void IncrementCounter(PerformanceCounter counter, PerformanceCounter counterTotal)
        {
            if (!m_canMonitorPerformance)
            {
                return;
            }

            try
            {
                counter.Increment();
                counterTotal.Increment();
            }
            catch (InvalidOperationException exception)
            {
                m_canMonitorPerformance = false;
                Log.LogWarning(SourceName, $"Unable to monitor {counter.CounterName} performance: disabling, InvalidOperationException:{exception.Message}", exception);
            }
            catch (Win32Exception w32Exception)
            {
                m_canMonitorPerformance = false;
                Log.LogWarning(SourceName, $"Unable to monitor {counter.CounterName} performance: disabling, Win32Exception:{w32Exception.Message}", w32Exception);
            }
        }

        /// <summary>
        /// Same as IncrementCounter but adds value, which carries plate counts.
        /// </summary>
        private void IncrementCounterBy(PerformanceCounter counter, PerformanceCounter counterTotal, long value)
        {
            if (!m_canMonitorPerformance)
            {
                return;
            }

            try
            {
                counter.IncrementBy(value);
                counterTotal.IncrementBy(value);
            }
            catch (InvalidOperationException exception)
            {
                m_canMonitorPerformance = false;
                Log.LogWarning(SourceName, $"Unable to monitor {counter.CounterName} performance: disabling, InvalidOperationException:{exception.Message}", exception);
            }
            catch (Win32Exception w32Exception)
            {
                m_canMonitorPerformance = false;
                Log.LogWarning(SourceName, $"Unable to monitor {counter.CounterName} performance: disabling, Win32Exception:{w32Exception.Message}", w32Exception);
            }
        }

        private readonly PerformanceTimer m_fpsAttemptedTimer = new PerformanceTimer();
        private readonly PerformanceTimer m_fpsReadTimer = new PerformanceTimer();
        private readonly object m_lockAttemptedRate = new object();
        private readonly object m_lockReadRate = new object();
        /// <summary>
        /// Set false by the first counter failure or by a clear, after which both increment methods
        /// return at once.
        /// </summary>
        private bool m_canMonitorPerformance = true;
        private double m_attemptedRate;
        private int m_numFramesAttempted;
        private int m_numFramesRead;
        private double m_readRate;

        /// <summary>
        /// Events per rate window; both rates are recomputed every 50 events.
        /// </summary>
        private const int NumFramesToComputeFps = 50;
        private const string SourceName = "Plate Reader";
    }
}
