/*
 * Frees disk space on a plate reader by deleting log records, persisted plate reads and the files
 * in the updater service's cache, then reports how much space is still reclaimable.
 * FreeSpaceOnDisk runs the three deletions in that order, each in its own try block so a failure
 * in one does not stop the next, and adds up the bytes each reports as freed. It then calls
 * CalculateReclaimableDiskSpace, which measures the same three areas again. Persisted reads are
 * handled through the plate reader manager: its loaded extension if there is one, otherwise its
 * plates repository.
 */
using System;
using System.Diagnostics;
using System.IO;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Sharp.Hal.Emulator;
using WebDiagnostics = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    internal sealed class DiskManagement
    {
        /// <summary>
        /// Static readonly, so the logs and updater paths are read from the hardware abstraction
        /// factory once, when the class is first used, and not on each call.
        /// </summary>
        private static readonly string LogsDirectory = HardwareAbstractionFactory.Current.Directories.LogsDirectory;
        /// <summary>
        /// The deletion and the measurement of this cache both scan it recursively, so files in
        /// nested folders are included.
        /// </summary>
        private static readonly string UpdaterServiceDataCacheDirectory = 
            Path.Combine(HardwareAbstractionFactory.Current.Directories.UpdaterServiceDataDir, "Cache");

        /// <summary>
        /// Can be null; both store and forward methods test it first and pick their branch from it.
        /// </summary>
        private readonly IPlateReaderManager m_plateReaderManager;

        public DiskManagement(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
        }

        /// <summary>
        /// Returns whether the updater cache step completed, the bytes freed by this call, and the
        /// bytes still reclaimable afterwards.
        /// </summary>
        public DiskSpaceFreed FreeSpaceOnDisk()
        {
            bool isUpdaterServiceDataCacheCleared = false;
            long freedSpace = 0;

            try
            {
                freedSpace += DeleteLogs();
            }
            catch (Exception e)
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"An error occurred while freeing space on disk: {e.Message}.");
            }

            try
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, "Received command to free space on the disk.");

                freedSpace += DeletePersistedReads();
            }
            catch (Exception e)
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"An error occurred while freeing space on disk: {e.Message}.");
            }
            
            try
            {
                freedSpace += DeleteUpdaterServiceCache();
                // Set whenever DeleteUpdaterServiceCache returns normally, including when the
                // cache folder is absent (it returns 0) or when single files fail, since those
                // errors are caught per file inside it.
                isUpdaterServiceDataCacheCleared = true;
            }
            catch (Exception e)
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"An error occurred while freeing space on disk: {e.Message}.");
            }

            // Bytes are divided by 1048576 as a decimal and floored, so 5,000,000 bytes freed is
            // logged as 4 MB.
            WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"{Math.Floor(freedSpace / 1048576m)} MB has been freed.");

            // Measured after the deletions, so it reports only what is left, not what was there
            // before.
            var totalRemainingReclaimableSpace = CalculateReclaimableDiskSpace();

            return new DiskSpaceFreed(isUpdaterServiceDataCacheCleared, freedSpace, totalRemainingReclaimableSpace);
        }

        /// <summary>
        /// Calculates the current total amount of space that can be made available by clearing caches and deleting persisted reads.
        /// </summary>
        public long CalculateReclaimableDiskSpace()
        {
            long totalSpaceTaken = 0;

            long logsSpaceTaken = Logger.Log.GetSpaceTaken();
            // A negative size from the log store is counted as zero so it cannot reduce the total.
            totalSpaceTaken += logsSpaceTaken > 0 ? logsSpaceTaken : 0;

            totalSpaceTaken += GetUpdaterServiceCacheSpaceTaken();
            totalSpaceTaken += GetStoreAndForwardSpaceTaken();
     
            return totalSpaceTaken;
        }

        private long GetStoreAndForwardSpaceTaken()
        {
            long spaceTaken = 0;

            // The null-conditional gives a null path when there is no manager, instead of
            // throwing.
            var storeAndForwardPath = m_plateReaderManager?.StoreAndForwardActivePath;

            if (m_plateReaderManager is null)
            {
                if (storeAndForwardPath is null)
                {
                    return spaceTaken;
                }

                var storeAndForwardFile = new FileInfo(storeAndForwardPath);
                if (storeAndForwardFile.Exists)
                {
                    try
                    {
                        spaceTaken = storeAndForwardFile.Length;
                    }
                    catch (Exception e)
                    {
                        WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to assess records disk space the generic store & forward: {e.Message}.", e);
                    }
                }

                return spaceTaken;
            }

            try
            {
                // With a manager, the size comes from the plates repository database; if that
                // throws, the error is logged and 0 is returned.
                spaceTaken = (long)m_plateReaderManager.PlatesRepository.GetDatabaseSize();
            }
            catch (Exception e)
            {
                WebDiagnostics.Logger.Current.TraceEvent(
                    TraceEventType.Error,
                    0,
                    $"Unable to assess records disk space from the extension store & forward: {e.Message}.",
                    e);
            }

            return spaceTaken;
        }

        private long GetUpdaterServiceCacheSpaceTaken()
        {
            if (!Directory.Exists(UpdaterServiceDataCacheDirectory))
            {
                return 0;
            }

            long spaceTaken = 0;
            // Each file's length is read in its own try block, so one unreadable file is logged
            // and the others are still counted.
            var files = Directory.GetFiles(UpdaterServiceDataCacheDirectory, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                try
                {
                    spaceTaken += new FileInfo(file).Length;
                }
                catch (Exception e)
                {
                    WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to assess disk space for file {file}: {e.Message}.", e);
                }
            }

            return spaceTaken;
        }

        private static long DeleteLogs()
        {
            if (!Directory.Exists(LogsDirectory))
            {
                return 0;
            }

            // Kept as ulong because DeleteAllRecords returns ulong; it is cast to long on return
            // and stays 0 if the call throws.
            ulong totalFreedSpace = 0;

            WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Deleting the logs files from {LogsDirectory}");

            try
            {
                // Clears the records through the log store rather than deleting the files in
                // LogsDirectory; the directory check above only decides whether to try.
                totalFreedSpace = Logger.Log.DeleteAllRecords();
            }
            catch (Exception e)
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to delete entries in the logs: {e.Message}.", e);
            }

            return (long)totalFreedSpace;
        }
        private static long DeleteUpdaterServiceCache()
        {
            if (!Directory.Exists(UpdaterServiceDataCacheDirectory))
            {
                return 0;
            }

            long totalFreedSpace = 0;

            WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Deleting the cache of the Updater Service located at {UpdaterServiceDataCacheDirectory}");

            // Only files are deleted; the subdirectories found by the recursive search are left in
            // place.
            var files = Directory.GetFiles(UpdaterServiceDataCacheDirectory, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                try
                {
                    // The length is read before File.Delete, since the file can no longer report
                    // its size afterwards; a failure on one file is logged and the loop moves on.
                    totalFreedSpace += new FileInfo(file).Length;
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to delete file {file}: {e.Message}.", e);
                }
            }

            return totalFreedSpace;
        }
        private long DeletePersistedReads()
        {
            ulong totalFreedSpace = 0;

            // Read before the branch so the log line below can show the path, which is null when
            // there is no manager.
            var storeAndForwardPath = m_plateReaderManager?.StoreAndForwardActivePath;

            WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Information, 0, $"Deleting the persisted reads in {storeAndForwardPath}");

            if (m_plateReaderManager is null)
            {
                if (storeAndForwardPath is null)
                {
                    return 0;
                }

                var file = new FileInfo(storeAndForwardPath);
                if (!file.Exists)
                {
                    return 0;
                }

                // The length is captured before deleting, and it becomes the freed amount only
                // after Delete returns without throwing.
                ulong storeAndForwardFileLength = (ulong)file.Length;
                try
                {
                    file.Delete();

                    totalFreedSpace = storeAndForwardFileLength;
                }
                catch (Exception e)
                {
                    WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to delete the store & forward file: {e.Message}.", e);
                }

                return (long)totalFreedSpace;
            }

            try
            {
                // With a manager present, the deletion goes through the extension or repository
                // path below.
                totalFreedSpace = DeletePersistedReadsFromExtension();
            }
            catch (Exception e)
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, $"Unable to delete records from the store & forward: {e.Message}.", e);
            }

            return (long)totalFreedSpace;
        }

        private ulong DeletePersistedReadsFromExtension()
        {
            // Errors are caught and logged here, so a failure makes the caller see 0 bytes freed
            // rather than an exception.
            ulong totalFreedSpace = 0;
            try
            {
                // Read once so the same extension instance is both null-checked and used.
                var loadedExtension = m_plateReaderManager.LoadedExtension;

                // Without a loaded extension, fall back to the PlateRepository directly.
                totalFreedSpace = loadedExtension != null
                    ? loadedExtension.DeletePersistedReads()
                    : m_plateReaderManager.PlatesRepository.Clean();
            }
            catch (Exception ex)
            {
                WebDiagnostics.Logger.Current.TraceEvent(TraceEventType.Error, 0, "DeletePersistedReads failed", ex);
            }

            return totalFreedSpace;
        }
    }
}
