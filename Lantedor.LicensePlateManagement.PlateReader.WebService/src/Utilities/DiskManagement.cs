/*
 * Frees disk space by deleting the camera's logs, the stored plate reads and the files in the
 * updater's download cache, and reports how much space can still be reclaimed. FreeSpaceOnDisk
 * runs the three deletions one after another, adds up what each returns, then calls
 * CalculateReclaimableDiskSpace to measure what is left. Each deletion and each measurement
 * catches and logs its own failures, so one failing step returns 0 and the rest still run. The
 * plates repository passed to the constructor is used both to clear stored reads and to measure
 * the database size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Utilities
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;

    public sealed class DiskManagement : IDiskManagement
    {
        /// <summary>
        /// Both directory paths are read once, when the type is first used, from the hardware
        /// abstraction's current settings.
        /// </summary>
        private static readonly string LogsDirectory = HardwareAbstractionFactory.Current.Directories.LogsDirectory;
        /// <summary>
        /// The updater's cache is the "Cache" subfolder of its data directory.
        /// </summary>
        private static readonly string UpdaterServiceDataCacheDirectory = Path.Combine(HardwareAbstractionFactory.Current.Directories.UpdaterServiceDataDir, "Cache");
        private readonly IPlatesRepository m_platesRepository;
        
        public DiskManagement(IPlatesRepository platesRepository)
        {
            m_platesRepository = platesRepository;
        }

        public DiskSpaceFreed FreeSpaceOnDisk()
        {
            bool wasUpdaterServiceCacheCleared = false;
            long spaceFreed = 0L;
            // Each step has its own try block, so an exception in one step does not skip the steps
            // after it.
            try
            {
                spaceFreed += DeleteLogs();
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, string.Format("An error occurred while freeing space on disk: {0}.", exception.Message));
            }
            try
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, string.Format("Received command to free space on the disk."));
                spaceFreed += DeletePersistedReads();
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, string.Format("An error occurred while freeing space on disk: {0}.", exception.Message));
            }
            try
            {
                spaceFreed += DeleteUpdaterServiceCache();
                // Set whenever DeleteUpdaterServiceCache returns without throwing. This includes a
                // missing directory (0 bytes) and files that failed to delete, because those
                // failures are caught inside it.
                wasUpdaterServiceCacheCleared = true;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Information, 0, string.Format("An error occurred while freeing space on disk: {0}.", exception.Message));
            }
            // Converts bytes to whole megabytes by dividing by 1,048,576 and rounding down. For
            // example, 5,500,000 bytes gives 5.245, which is logged as 5.
            Logger.Current.TraceEvent(TraceEventType.Information, 0, string.Format("{0} MB has been freed.", Math.Floor((decimal)spaceFreed / new decimal(1048576))));
            // Measured again after the deletions, so the result reports the space still
            // reclaimable rather than the space before cleaning.
            var updatedTotalSpaced = CalculateReclaimableDiskSpace();
            return new DiskSpaceFreed(wasUpdaterServiceCacheCleared, spaceFreed, updatedTotalSpaced);
        }

        /// <summary>
        /// Adds up three sources: log space, the updater cache and the store-and-forward database.
        /// Any source that cannot be measured adds nothing.
        /// </summary>
        public long CalculateReclaimableDiskSpace()
        {
            long diskSpaceReclaimable = 0L;
            try
            {
                long spaceTakenByLogging = Log.GetSpaceTaken();
                // A negative value from the logger is treated as 0, so it cannot reduce the total.
                diskSpaceReclaimable += spaceTakenByLogging > 0L ? spaceTakenByLogging : 0L;
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, string.Format("Unable to assess disk space taken by the logs: {0}.", exception.Message), exception);
            }
            try
            {
                diskSpaceReclaimable += GetUpdaterServiceCacheSpaceTaken();
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, string.Format("Unable to assess disk space taken by the Updater Service cache: {0}.", exception.Message), exception);
            }
            diskSpaceReclaimable += GetStoreAndForwardSpaceTaken();
            return diskSpaceReclaimable;
        }

        private long GetStoreAndForwardSpaceTaken()
        {
            long spaceTakenByStoreAndForward = 0;
            try
            {
                // On failure the method returns 0, so CalculateReclaimableDiskSpace still gets a
                // total from the other sources.
                spaceTakenByStoreAndForward = (long)m_platesRepository.GetDatabaseSize();
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, string.Format("Unable to assess records disk space from the extension store & forward: {0}.",  exception.Message), exception);
            }
            return spaceTakenByStoreAndForward;
        }

        /// <summary>
        /// Get the space taken by the Updater Service data cache.
        /// </summary>
        /// <returns>Returns the space taken, 0 if the directory does not exist.</returns>
        private long GetUpdaterServiceCacheSpaceTaken()
        {
            if (!Directory.Exists(UpdaterServiceDataCacheDirectory))
            {
                return 0;
            }
            long sizeTakenInBytes = 0;
            // Lists files recursively with the pattern "*.*". A file whose length cannot be read
            // is logged and left out of the sum.
            foreach (string filePath in Directory.GetFiles(UpdaterServiceDataCacheDirectory, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    sizeTakenInBytes += new FileInfo(filePath).Length;
                }
                catch (Exception exception)
                {
                    Logger.Current.TraceEvent(TraceEventType.Error, 0, string.Format("Unable to assess disk space for file {0}: {1}.", filePath, exception.Message), exception);
                }
            }
            return sizeTakenInBytes;
        }

        private static long DeleteLogs()
        {
            if (!Directory.Exists(LogsDirectory))
            {
                return 0;
            }
            // If DeleteAllRecords throws, this stays 0 and nothing is added to the freed total.
            ulong spaceFreed = 0;
            Logger.Current.TraceEvent(TraceEventType.Information, 0, "Deleting the logs files from " + LogsDirectory);
            try
            {
                spaceFreed = Log.DeleteAllRecords();
            }
            catch (Exception exception)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, string.Format("Unable to delete entries in the logs: {0}.", exception.Message), exception);
            }
            // The logger's ulong result is cast to long and added to the freed total as it is.
            return (long)spaceFreed;
        }

        /// <summary>
        /// Clear the Updater Service cache.
        /// </summary>
        /// <returns>Returns the size taken by the cache, 0 if none was present.</returns>
        private static long DeleteUpdaterServiceCache()
        {
            if (!Directory.Exists(UpdaterServiceDataCacheDirectory))
            {
                return 0L;
            }
            long sizeTakenInBytes = 0L;
            
            Logger.Current.TraceEvent(TraceEventType.Information, 0, "Deleting the cache of the Updater Service located at " + UpdaterServiceDataCacheDirectory);
            // Only files are deleted. The subdirectory tree stays in place.
            foreach (string filePath in Directory.GetFiles(UpdaterServiceDataCacheDirectory, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    // The length has to be read before File.Delete, while the file still exists.
                    long fileLength = new FileInfo(filePath).Length;
                    File.Delete(filePath);
                    sizeTakenInBytes += fileLength;
                }
                catch (Exception exception)
                {
                    Logger.Current.TraceEvent(TraceEventType.Error, 0, string.Format("Unable to delete file {0}: {1}.",  filePath,  exception.Message), exception);
                }
            }

            return sizeTakenInBytes;
        }
        
        private long DeletePersistedReads()
        {
            ulong spaceFreed = 0;
            try
            {
                // Clean's ulong result becomes this method's return value. An exception leaves it
                // at 0.
                spaceFreed = m_platesRepository.Clean();
            }
            catch (Exception exception)
            {
                // The exception is passed in an explicit object array, which reaches the same
                // params argument as the other log calls.
                Logger.Current.TraceEvent(TraceEventType.Error, 0,  string.Format("Unable to delete records from the store & forward: {0}.",  exception.Message), new object[1]
                {
                    exception
                });
            }
            return  (long) spaceFreed;
        }
    }
}
