/*
 * Samples processor, memory and drive figures and pushes them to every client of a SignalR
 * performance hub on a 250 ms timer. The constructor builds one SystemPerformance object and its
 * counters. GetSystemPerformance updates that same object in place, and the timer handler sends
 * its parts, adding drive space, database file size and plate count on every fourth tick.
 * ConnectionManager must be set before StartTimer, because the handler reads it on each tick. A
 * monitor lock keeps ticks from overlapping, and a tick counter shared by the handler and the
 * start and stop methods picks which ticks carry the slower data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Timers;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Sharp.Infrastructure.Persistence;
using Timer = System.Timers.Timer;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Models
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    /// <summary>
    /// The <see cref="PerformanceWatcher"/> class gives the current performance of the system.
    /// </summary>
    public class PerformanceWatcher : IPerformanceWatcher, IDisposable
    {
        #region Constants & Fields

        /// <summary>
        /// Raises Elapsed every 250 ms once started; the constructor's failure path detaches the
        /// handler, so ticks then send nothing.
        /// </summary>
        private readonly Timer m_timer;
        /// <summary>
        /// Set from outside after construction; TimerOnElapsed uses it on every tick to reach the
        /// PerformanceHub context.
        /// </summary>
        public IConnectionManager ConnectionManager { get; set; }

        /// <summary>
        /// Lock to prevent socket sending more than once at a time
        /// </summary>
        protected readonly object Lock = new object();

        /// <summary>
        /// Each field stays null when that drive letter is absent or reading it threw an
        /// IOException, and GetSystemPerformance then leaves that drive's free space untouched.
        /// </summary>
        private readonly DriveInfo m_driveCInfo, m_driveDInfo, m_driveEInfo;
        private readonly PerformanceCounter m_performancesRam;
        private readonly PerformanceCounter m_performanceTotalCpu;
        private readonly PlatesContext m_platesContext;
        /// <summary>
        /// Single instance mutated on each refresh, so every caller of GetSystemPerformance
        /// receives the same object.
        /// </summary>
        private readonly SystemPerformance m_systemPerformances;
        /// <summary>
        /// Static, so every instance shares them: total RAM is read once through WMI and the
        /// database path once from the connection.
        /// </summary>
        private static long s_CachedTotalMemory;
        private static string s_databasePath;
        /// <summary>
        /// Counts timer ticks; values divisible by 4 trigger the once-per-second drive and storage
        /// push. It is reset to 0 on start and stop, so the first tick after starting includes the
        /// slower data.
        /// </summary>
        private long m_refreshCounter;
        /// <summary>
        /// One counter per logical processor; the array is nulled on setup failure or disposal,
        /// which makes GetSystemPerformance skip the per-core refresh.
        /// </summary>
        private PerformanceCounter[] m_performanceCores;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="PerformanceWatcher" /> class.
        /// </summary>
        /// <param name="dbFactory">The db factory function creating PlatesContext</param>
        public PerformanceWatcher(Func<PlatesContext> dbFactory)
        {
            // Any failure while creating counters or reading drives is caught below, where the
            // state is nulled so GetSystemPerformance returns an empty SystemPerformance instead
            // of throwing.
            try
            {
                m_timer = new Timer(250);
                m_platesContext = dbFactory();
                m_timer.Elapsed += TimerOnElapsed;


                // Create a performance counter for the cpu usage
                m_performanceTotalCpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // Create a performance counter for the ram usage
                m_performancesRam = new PerformanceCounter("Memory", "Available MBytes");


                // The first NextValue on a rate counter such as processor time primes it and
                // typically returns 0; later reads in GetSystemPerformance give real values. Free
                // memory comes in megabytes and is multiplied by 1048576, so 2048 MB becomes
                // 2147483648 bytes, the same unit as the WMI total.
                m_systemPerformances = new SystemPerformance
                {
                    TotalCpuUsage = new CpuStruct
                    {
                        Name = "Total",
                        CpuUsage = m_performanceTotalCpu.NextValue()
                    },
                    RamUsage = new MemoryStruct
                    {
                        Name = "RAM",
                        TotalSpace = GetTotalRam(),
                        FreeSpace = (long)m_performancesRam.NextValue() * 1048576L
                    }
                };

                MemoryStruct memoryCPs;

                // When a drive letter is absent GetDriveInfo returns null, so that drive slot
                // keeps whatever the SystemPerformance object already holds.
                memoryCPs = GetDriveInfo("C:\\", out m_driveCInfo);

                if (memoryCPs != null)
                {
                    m_systemPerformances.DriveCSpace = memoryCPs;
                }

                memoryCPs = GetDriveInfo("D:\\", out m_driveDInfo);

                if (memoryCPs != null)
                {
                    m_systemPerformances.DriveDSpace = memoryCPs;
                }

                memoryCPs = GetDriveInfo("E:\\", out m_driveEInfo);

                if (memoryCPs != null)
                {
                    m_systemPerformances.DriveESpace = memoryCPs;
                }

                // get the number of processor
                var lProcessorCount = Environment.ProcessorCount;

                m_refreshCounter = 0;

                m_performanceCores = new PerformanceCounter[lProcessorCount];

                // Counter instance names are the processor indices as strings, so with 4
                // processors the keys are "0" to "3"; GetSystemPerformance finds each entry again
                // by the same InstanceName.
                for (int i = 0; i < lProcessorCount; i++)
                {
                    m_performanceCores[i] = new PerformanceCounter("Processor", "% Processor Time", i.ToString());
                    m_systemPerformances.CpusUsage.Add(m_performanceCores[i].InstanceName, new CpuStruct
                    {
                        Name = m_performanceCores[i].InstanceName
                    });
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, since the watcher then runs with no counters
                // and sends empty data.
                Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Exception occurred while setting up Performance counters: {ex}");
                m_performanceCores = null;
                m_performanceTotalCpu = null;
                m_performancesRam = null;
                m_systemPerformances = null;
                m_driveCInfo = null;
                m_driveDInfo = null;
                m_driveEInfo = null;
                m_timer.Elapsed -= TimerOnElapsed;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Prevent the GC from finalizing
            GC.SuppressFinalize(this);
        }

        private bool m_disposed;

        /// <summary>
        /// Guarded by m_disposed so repeated calls do nothing. Core counters are disposed only on
        /// the explicit path, because when running from the finalizer those objects may already
        /// have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            // Being called by the IDisposable pattern, we clean up managed resources
            if (disposing && m_performanceCores != null)
            {
                foreach (var pCpuUsageCounter in m_performanceCores)
                {
                    pCpuUsageCounter.Dispose();
                }
            }

            // Stopping before disposing ends further Elapsed ticks.
            if (m_timer != null)
            {
                if (m_timer.Enabled)
                {
                    m_timer.Stop();
                    m_timer.Dispose();
                }
            }


            if (disposing)
            {
                m_performanceTotalCpu?.Dispose();
                m_performancesRam?.Dispose();
                m_platesContext?.Dispose();
            }

            // Cleared so a GetSystemPerformance call after disposal skips the per-core refresh.
            m_performanceCores = null;



            m_disposed = true;
        }

        /// <summary>
        /// Destroys the <see cref="PerformanceWatcher"/> class.
        /// </summary>
        ~PerformanceWatcher()
        {
            // We don't have any unmanaged resources so we can just
            // pass it along to the IDisposable pattern making sure
            // we pass false indicating it wasn't called by IDisposable
            Dispose(false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Retrieves the performance information about the system.
        /// </summary>
        /// <returns>
        /// The system performance
        /// </returns>
        public SystemPerformance GetSystemPerformance()
        {
            // Each core is read through its own counter and written into the matching dictionary
            // entry created in the constructor.
            if (m_performanceCores != null)
            {
                // Refresh cores usage
                foreach (var pCpuUsageCounter in m_performanceCores)
                {
                    try
                    {
                        m_systemPerformances.CpusUsage[pCpuUsageCounter.InstanceName].CpuUsage = pCpuUsageCounter.NextValue();
                    }
                    catch (InvalidOperationException)
                    {
                        // can happen when this instance is disposing of its performance counters
                    }
                }
            }


            // Null only after a setup failure, in which case all the other counters are null too
            // and a fresh empty object is returned below.
            if (m_systemPerformances != null)
            {
                // Refresh RAM usage
                m_systemPerformances.RamUsage.FreeSpace = (long)m_performancesRam.NextValue() * 1048576L;

                // Refresh Total CPU usage
                m_systemPerformances.TotalCpuUsage.CpuUsage = m_performanceTotalCpu.NextValue();

                // A drive that is not ready, such as removable media with no disk, reports 0 free
                // space instead of throwing.
                if (m_driveCInfo != null)
                {
                    m_systemPerformances.DriveCSpace.FreeSpace = m_driveCInfo.IsReady ? m_driveCInfo.TotalFreeSpace : 0;
                }

                if (m_driveDInfo != null)
                {
                    m_systemPerformances.DriveDSpace.FreeSpace = m_driveDInfo.IsReady ? m_driveDInfo.TotalFreeSpace : 0;
                }

                if (m_driveEInfo != null)
                {
                    m_systemPerformances.DriveESpace.FreeSpace = m_driveEInfo.IsReady ? m_driveEInfo.TotalFreeSpace : 0;
                }

                return m_systemPerformances;
            }

            return new SystemPerformance();
        }

        /// <summary>
        /// Start the timer
        /// </summary>
        public void StartTimer()
        {
            // Checking Enabled means a second start does not reset the tick counter mid-run.
            if (!m_timer.Enabled)
            {
                m_refreshCounter = 0;
                m_timer.Start();
            }
        }

        /// <summary>
        /// Stop the timer.
        /// </summary>
        public void StopTimer()
        {
            if (m_timer.Enabled)
            {
                m_refreshCounter = 0;
                m_timer.Stop();
            }
        }

        /// <summary>
        /// Returns the size in bytes of the file named by the connection's DataSource; the path is
        /// cached statically after the first non-empty lookup. Any failure, such as a missing file,
        /// is logged as a warning and yields 0.
        /// </summary>
        public ulong GetDatabaseSize()
        {
            var dbSize = 0uL;

            try
            {
                if (string.IsNullOrEmpty(s_databasePath))
                {
                    s_databasePath = m_platesContext.Database.GetDbConnection().DataSource;
                }

                var dbFileInfo = new FileInfo(s_databasePath);
                // Clamped to 0 before the cast to unsigned.
                dbSize = (ulong)(dbFileInfo.Length < 0 ? 0 : dbFileInfo.Length);
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, "Unable to get the database size.", e);
            }

            return dbSize;
        }

        #endregion

        #region Tools

        /// <summary>
        /// Gets the drive information.
        /// </summary>
        /// <param name="driveName">Name of the drive.</param>
        /// <param name="driveInfo">The drive info.</param>
        /// <returns>Drives current info.</returns>
        private static MemoryStruct GetDriveInfo(string driveName, out DriveInfo driveInfo)
        {
            // Matches by exact root name, so the argument must carry the trailing backslash as
            // DriveInfo.Name does. A present drive always yields a MemoryStruct, but only fixed
            // drives get sizes; other types report 0 total and 0 free.
            long totalSpace = 0;
            long totalFreeSpace = 0;
            var driveLetter = string.Empty;
            driveInfo = DriveInfo.GetDrives().FirstOrDefault(t => t.Name == driveName);
            if (driveInfo != null)
            {
                try
                {

                    driveLetter = driveInfo.Name;
                    if (driveInfo.DriveType == DriveType.Fixed)
                    {
                        totalSpace = driveInfo.TotalSize;
                        totalFreeSpace = driveInfo.TotalFreeSpace;
                    }
                }
                catch (IOException)
                {

                    // Nulling the out parameter makes later refreshes skip this drive, while the
                    // struct returned below still carries zero sizes.
                    driveInfo = null;
                }
                return new MemoryStruct
                {
                    Name = driveLetter,
                    TotalSpace = totalSpace,
                    FreeSpace = totalFreeSpace
                };
            }
            return null;
        }

        /// <summary>
        /// Gets the total amount of Ram available
        /// </summary>
        /// <returns>The total amount of Ram available</returns>
        private static long GetTotalRam()
        {
            // Zero doubles as the not-yet-read marker, so the WMI query runs again on a later call
            // only if it returned no rows or a zero value; only the first row is used.
            if (s_CachedTotalMemory == 0)
            {
                const string query = "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";
                using (var search = new ManagementObjectSearcher(query))
                using (var results = search.Get())
                {
                    foreach (var managementBaseObject in results)
                    {
                        var managementObject = (ManagementObject)managementBaseObject;
                        s_CachedTotalMemory = Convert.ToInt64(managementObject.Properties["TotalPhysicalMemory"].Value);
                        break;
                    }
                }
            }

            return s_CachedTotalMemory;
        }

        /// <summary>
        /// Returns the number of stored plates in the database
        /// </summary>
        private int NumberOfStoredPlates()
        {
            int numberOfStoredPlates = 0;
            try
            {
                // Count runs as a database count through the context created in the constructor;
                // on failure the warning is logged and 0 is sent.
                numberOfStoredPlates = m_platesContext.Plates.AsNoTracking().Count();
            }
            catch (Exception e)
            {
                Logger.Current.TraceEvent(TraceEventType.Warning, 0, "Error reading number stored plates from database", e);
            }

            return numberOfStoredPlates;
        }

        /// <summary>
        /// Handle when the timer is elapsed
        /// </summary>
        /// <param name="sender">Sender of the signal</param>
        /// <param name="elapsedEventArgs">The elapsed events list</param>
        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads, so slow ticks can
            // overlap; a tick that cannot get the lock within 500 ms, two timer periods, is
            // dropped rather than queued.
            var timeOut = TimeSpan.FromMilliseconds(500);
            var lockTaken = false;
            try
            {
                Monitor.TryEnter(Lock, timeOut, ref lockTaken);
                if (lockTaken)
                {
                    var D = GetSystemPerformance();
                    var performanceHub = ConnectionManager.GetHubContext<PerformanceHub>();
                    performanceHub.Clients.All.CpusUsage(D.CpusUsage);
                    performanceHub.Clients.All.CpuUsage(D.TotalCpuUsage.CpuUsage);
                    performanceHub.Clients.All.RamUsage(D.RamUsage);

                    // With 250 ms ticks, counters 0, 4, 8 and so on fall once per second; the
                    // first tick after StartTimer, with counter 0, sends the slower data at once.
                    if (m_refreshCounter % 4 == 0)
                    {
                        performanceHub.Clients.All.DriveCSpace(D.DriveCSpace);
                        performanceHub.Clients.All.DriveDSpace(D.DriveDSpace);
                        performanceHub.Clients.All.DriveESpace(D.DriveESpace);


                        // every one second
                        var storageInfo = new StorageInfo()
                        {
                            DbSize = GetDatabaseSize(),
                            MaxDbSize = (ulong)D.DriveESpace.TotalSpace,
                            NbOfReads = NumberOfStoredPlates()
                        };
                        performanceHub.Clients.All.StorageInfo(storageInfo);
                    }
                    // Incremented after the sends and set back to 0 on reaching long.MaxValue, so
                    // the counter never overflows and the modulo stays non-negative.
                    m_refreshCounter = ++m_refreshCounter == long.MaxValue ? 0 : m_refreshCounter;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    // Released only when acquired, since Monitor.Exit on a lock the thread does
                    // not hold throws SynchronizationLockException.
                    Monitor.Exit(Lock);
                }
            }
        }
        #endregion
    }
}
