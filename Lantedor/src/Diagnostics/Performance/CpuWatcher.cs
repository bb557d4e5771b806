/*
 * Samples machine-wide CPU usage about once a second from the WMI raw processor counter for the
 * "_Total" instance and raises CpuUsageCheck with the percentage. Callers reference-count their
 * interest through StartUsing and StopUsing on the single shared instance. The first user starts
 * sampling and the last one stops it, and both steps run as thread-pool work items. Sampling runs
 * on a one-shot timer that OnComputeUsage re-arms after each run, so runs do not overlap.
 * m_syncRoot guards the count, the WMI object and the timer, and the previous raw reading and
 * timestamp form the baseline for each delta.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Serialization;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// Watches for CPU usage
    /// </summary>
    public sealed class CpuWatcher
    {
        private const int RefreshPeriod = 1000; // in msec

        private static readonly object StaticLock = new object();
        private static CpuWatcher s_instance;

        private readonly ILogger m_logger = GlobalLogManager.GetClassLogger(typeof(CpuWatcher));
        private readonly object m_syncRoot = new object();

        private Timer m_checkTimer;
        private ManagementObject m_processorWatcher;
        /// <summary>
        /// Last raw idle-time reading and its timestamp; each usage value is computed from how far
        /// both moved since this baseline.
        /// </summary>
        private ulong m_rawProcessTime;
        private ulong m_timestamp;
        /// <summary>
        /// Number of callers currently between StartUsing and StopUsing; sampling is kept running
        /// only while it is above zero.
        /// </summary>
        private int m_usageCount;

        /// <summary>
        /// Gets the unique instance.
        /// </summary>
        public static CpuWatcher Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists, and the
                // inner test keeps two racing first callers from each creating one.
                if (s_instance == null)
                {
                    lock (StaticLock)
                    {
                        if (s_instance == null)
                        {
                            s_instance = new CpuWatcher();
                        }
                    }
                }

                return s_instance;
            }
        }

        /// <summary>
        /// Event triggered from within CPU computing loop
        /// </summary>
        public event EventHandler<CpuUsageEventArgs> CpuUsageCheck;

        private CpuWatcher()
        {
        }

        /// <summary>
        /// Lets the catch blocks in this method also receive corrupted-state exceptions, which .NET
        /// Framework would otherwise not deliver to them.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        void OnComputeUsage(object dummystate)
        {
            lock (m_syncRoot)
            {
                // The timer is not re-armed here; the restart's own work item arms it again if it
                // succeeds.
                if (m_processorWatcher == null)
                {
                    m_logger.Debug?.Trace("ProcessorWatcher is null when trying to check usage, trying to restart it.");
                    InternalStartComputation(1);
                    return;
                }

                // Avoid missing counter exceptions
                try
                {
                    // Refreshes the properties from WMI; on failure the object is dropped and the
                    // timer re-armed, so the next tick takes the restart path above.
                    m_processorWatcher.Get();
                }
                catch (Exception)
                {
                    m_logger.Debug?.Trace("Could not instantiate the Cpu Tray watcher.");
                    m_processorWatcher.Dispose();
                    m_processorWatcher = null;
                    m_checkTimer?.Change(RefreshPeriod, Timeout.Infinite);
                    return;
                }
            }

            try
            {
                // Fetch CPU usage

                ulong pPTIme;
                ulong pTimestamp;

                // Opening remote process counters causes the properties to be null.
                if (m_processorWatcher.Properties["PercentProcessorTime"].Value != null &&
                    m_processorWatcher.Properties["Timestamp_Sys100NS"].Value != null)
                {
                    pPTIme =  (ulong)m_processorWatcher.Properties["PercentProcessorTime"].Value;
                    pTimestamp = (ulong)m_processorWatcher.Properties["Timestamp_Sys100NS"].Value;
                }
                else
                {
                    // With no values, reusing the baseline makes both readings equal, so only the
                    // timestamp branch below runs and no event is raised.
                    pPTIme = m_rawProcessTime;
                    pTimestamp = m_timestamp;
                }

                // If cpu didn't change, don't do anything because we're calculating
                // a percentage over a delta: we can't output useful value now
                if (pPTIme == m_rawProcessTime)
                {
                    m_timestamp = pTimestamp;
                }
                else
                {
                    // Compute usage (100 - CPU idle time)
                    int usage = (int) ((1.0 - (pPTIme - m_rawProcessTime)/(double) (pTimestamp - m_timestamp))*100.0);

                    // Validate the value can never be less than 0
                    if (usage < 0)
                    {
                        // An idle delta larger than the time delta gives a negative result, which
                        // is reported as 0. Example: raw rises by 1,000,000 while the timestamp
                        // rises by 10,000,000, so usage = (1 − 0.1) × 100 = 90.
                        usage = 0;
                    }

                    m_rawProcessTime = pPTIme;
                    m_timestamp = pTimestamp;

                    // Handlers run on the timer thread outside m_syncRoot; an exception they throw
                    // is caught and logged below, and the timer is still re-armed.
                    InvokeCpuUsageCheck(new CpuUsageEventArgs(usage));
                }
            }
            catch (Exception ex)
            {
                m_logger.Debug?.Trace(ex, $"Exception in OnComputeUsage. Details: {ex.Message}");
            }

            lock (m_syncRoot)
            {
                // The timer is null after InternalStopComputation, so no further tick is scheduled
                // once the last user leaves.
                if (m_checkTimer != null)
                {
                    // Reprogram timer
                    m_checkTimer.Change(RefreshPeriod, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Increments the usage count.
        /// </summary>
        public void StartUsing()
        {
            // The count changes on a pool thread, so it may not be updated yet when this method
            // returns.
            ThreadPool.QueueUserWorkItem(dummy =>
            {
                lock (m_syncRoot)
                {
                    ++m_usageCount;
                    if (m_usageCount == 1)
                    {
                        // Only the 0-to-1 transition starts sampling, with up to five attempts to
                        // open the WMI object.
                        InternalStartComputation(5);
                    }
                }
            });
        }

        /// <summary>
        /// Decrements the usage count. If no other object wants to use it, the computation will stop.
        /// </summary>
        public void StopUsing()
        {
            ThreadPool.QueueUserWorkItem(dummy =>
            {
                lock (m_syncRoot)
                {
                    --m_usageCount;
                    // Extra StopUsing calls cannot push the count below zero, so the next
                    // StartUsing still starts sampling.
                    if (m_usageCount < 0)
                    {
                        m_usageCount = 0;
                    }

                    if (m_usageCount == 0)
                    {
                        InternalStopComputation();
                    }
                }
            });
        }

        void InternalStartComputation(int retryCount)
        {
            // Each failed attempt retries with one fewer; at zero it gives up without arming the
            // timer.
            if (retryCount == 0)
            {
                m_logger.TraceError("Could not get CPU performance counter. Stopping to try.");
                return;
            }

            WaitCallback callback = state =>
            {
                lock (m_syncRoot)
                try
                {
                    // A StopUsing that ran after this work was queued leaves the count at zero,
                    // and starting anyway would keep a timer and WMI object with no user.
                    if (m_usageCount == 0)
                    {
                        return;
                    }

                    m_processorWatcher = new ManagementObject("Win32_PerfRawData_PerfOS_Processor.Name='_Total'");

                    if (m_checkTimer == null)
                    {
                        m_checkTimer = new Timer(OnComputeUsage);
                    }
                    // Setting the baseline to the maximum makes the first reading differ from it,
                    // so that reading goes through the computing branch and becomes the new
                    // baseline.
                    m_rawProcessTime = ulong.MaxValue;
                    m_timestamp = ulong.MaxValue;

                    // Start a one time callback, the call to the OnComputeUsage will reset the timer at the end
                    m_checkTimer.Change(RefreshPeriod, 0);
                }
                catch (UnauthorizedAccessException e)
                {
                    // Access denial is not retried; any other failure retries below with one fewer
                    // attempt.
                    m_logger.TraceError(e.ToString());
                }
                catch (Exception e)
                {
                    m_logger.TraceError(e.ToString());
                    InternalStartComputation(--retryCount);
                }
            };

            ThreadPool.QueueUserWorkItem(callback);
        }

        void InternalStopComputation()
        {
            // Runs under m_syncRoot from StopUsing. A tick already pending then finds the WMI
            // object null, and its restart work item sees a zero count and returns.
            if (m_checkTimer != null)
            {
                m_checkTimer.Change(Timeout.Infinite, Timeout.Infinite);
                m_checkTimer.Dispose();
                m_checkTimer = null;
            }

            if (m_processorWatcher != null)
            {
                m_processorWatcher.Dispose();
                m_processorWatcher = null;
            }
        }

        private void InvokeCpuUsageCheck(CpuUsageEventArgs e)
        {
            // Copying the delegate first means a handler unsubscribed on another thread between
            // the null test and the call cannot cause a NullReferenceException.
            EventHandler<CpuUsageEventArgs> cpuUsageCheck = CpuUsageCheck;
            cpuUsageCheck?.Invoke(this, e);
        }
    }
}
