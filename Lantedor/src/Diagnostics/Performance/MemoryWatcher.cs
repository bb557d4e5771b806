/*
 * Polls the operating system's memory figures once per second and reports them through an event.
 * The watcher is a lazily created singleton: the first read of Instance builds it, and building it
 * starts the polling timer. Each tick runs a WMI query on Win32_OperatingSystem, converts the
 * kilobyte figures to gigabytes, computes a floored usage percentage and raises MemoryUsageCheck.
 * Query errors are logged at debug level and swallowed, so polling continues.
 */
using System;
using System.Management;
using System.Timers;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// Encapsulates events args used by MemoryWatcher class.
    /// </summary>
    public sealed class MemoryUsageEventArgs : EventArgs
    {
        /// <summary>
        /// In gigabytes, rounded to one decimal by MemoryWatcher, as is MemoryUsed.
        /// </summary>
        public double MemoryTotal { get; private set; }

        public double MemoryUsed { get; private set; }

        public int Usage { get; private set; } // Used memory percentage relative to the total.

        internal MemoryUsageEventArgs(double used, double total, int usage)
        {
            MemoryUsed = used;
            MemoryTotal = total;
            Usage = usage;
        }
    }

    /// <summary>
    /// Watches the system memory usage.
    /// </summary>
    public sealed class MemoryWatcher
    {
        #region Fields

        /// <summary>
        /// Assigned once, under StaticLock, by the Instance getter.
        /// </summary>
        private static MemoryWatcher s_instance;
        private readonly ILogger m_logger = GlobalLogManager.GetClassLogger(typeof(MemoryWatcher));

        private readonly Timer m_timer;
        /// <summary>
        /// Built once and reused by every tick; the query yields one row per operating system
        /// instance.
        /// </summary>
        private readonly ManagementObjectSearcher m_searcher;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the singleton instance of this class.
        /// </summary>
        public static MemoryWatcher Instance
        {
            get
            {
                if (s_instance == null)
                {
                    lock (StaticLock)
                    {
                        // Second check inside the lock, so two threads that both passed the first
                        // check create only one watcher.
                        if (s_instance == null)
                        {
                            s_instance = new MemoryWatcher();
                        }
                    }
                }

                return s_instance;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised on timer thread-pool threads, once per query row on each tick, so handlers may
        /// run concurrently with other code.
        /// </summary>
        public event EventHandler<MemoryUsageEventArgs> MemoryUsageCheck;

        #endregion

        #region Constructors

        private MemoryWatcher()
        {
            m_logger.Debug?.Trace("Initializing MemoryWatcher");
            m_searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            // A 1000 ms interval with AutoReset on repeats the tick every second.
            m_timer = new Timer(1000);
            m_timer.Elapsed += OnTimerElapsed;
            m_timer.AutoReset = true;
            m_timer.Start();
        }

        #endregion

        #region Protected Methods

        private void OnMemoryUsageCheck(MemoryUsageEventArgs e)
        {
            // Copying to a local prevents a race where the last subscriber detaches between the
            // null check and the call.
            EventHandler<MemoryUsageEventArgs> handler = MemoryUsageCheck;
            if (handler != null) handler(this, e);
        }

        #endregion

        #region Private Methods

        private void OnTimerElapsed(object sender, EventArgs eventArgs)
        {
            try
            {
                using (ManagementObjectCollection results = m_searcher.Get())
                foreach (ManagementObject queryItem in results)
                using (queryItem)
                {
                    // WMI reports kilobytes, so dividing twice by 1024 gives gigabytes: 16,777,216
                    // KB total and 4,194,304 KB free give 16.0 and 4.0, so 12.0 are used and usage
                    // is floor(1200 / 16) = 75.
                    double rawFreeVirtualMemory = (ulong)queryItem["FreePhysicalMemory"];
                    double rawTotalVisibleMemory = (ulong)queryItem["TotalVisibleMemorySize"];
                    double freeVirtualMemory = rawFreeVirtualMemory / 1024.0 / 1024.0;
                    double totalVisibleMemory = rawTotalVisibleMemory / 1024.0 / 1024.0;
                    double usedMemory = totalVisibleMemory - freeVirtualMemory;
                    var memoryUsage = (int)Math.Floor((usedMemory * 100) / totalVisibleMemory);
                    var args = new MemoryUsageEventArgs(Math.Round(usedMemory, 1), Math.Round(totalVisibleMemory, 1), memoryUsage);
                    OnMemoryUsageCheck(args);
                }
            }
            catch (Exception ex)
            {
                // Only logged when debug tracing is enabled.
                m_logger.Debug?.Trace(ex, "Exception when trying to get memory usage");
            }
            m_timer.Start();
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards only singleton creation.
        /// </summary>
        private static readonly object StaticLock = new object();

        #endregion
    }
}
