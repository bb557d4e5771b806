using System;
using System.IO;
using System.Linq;

namespace Lantedor.Updater.Shared.Diagnostics
{
    /// <summary>
    /// Static class used to handle log archiving
    /// </summary>
    internal static class LogArchiver
    {
        #region Constants

        /// <summary>
        /// Prefix the archives.
        /// </summary>
        public const string PrefixArchive = "Archive_";

        #endregion Constants

        private static readonly object FileSyncRoot = new object();

        #region Static properties

        /// <summary>
        /// Gets or sets the amount of time before the archives are deleted.
        /// </summary>
        internal static TimeSpan Expiration { get; set; }

        /// <summary>
        /// Gets or sets the maximum archive count
        /// </summary>
        internal static int MaxArchiveCount { get; set; }

        #endregion Static properties

        //--------------------------------------------

        /// <summary>
        /// Initializes the <see cref="LogArchiver"/> class.
        /// </summary>
        static LogArchiver()
        {
            // Maximum archive count
            // Will methodically delete the oldest previous log(s).
            LogArchiver.MaxArchiveCount = 5;

            // Time interval before the current log is archive
            LogArchiver.Expiration = TimeSpan.FromDays(1);
        }

        //--------------------------------------------

        /// <summary>
        /// Archive the current log
        /// </summary>
        /// <param name="logsFolder"> The logger's root path. </param>
        /// <param name="fileInfo"> The log file info </param>
        public static void ArchiveCurrentLog(string logsFolder, FileInfo fileInfo)
        {
            lock (LogArchiver.FileSyncRoot)
            {
                // Date'n'Time Stamp
                var now = DateTime.Now;

                var timeStamp = string.Format("{0:0###}{1:0#}{2:0#}-{3:0#}{4:0#}{5:0#}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

                // Get the archive path
                var archiveName = Path.Combine(fileInfo.DirectoryName, PrefixArchive + timeStamp + "_" + fileInfo.Name);

                // Is there a file already
                if (!File.Exists(archiveName))
                {
                    fileInfo.CopyTo(archiveName);

                    // Delete old log, to allow to start a new one
                    LogArchiver.DeleteArchivedLog(fileInfo);
                }
                else
                {
                    LogArchiver.MergeLogIntoArchive(fileInfo, archiveName);
                }

                // Delete old archived log, the new archive included in the count
                DeleteOldestLogs(Path.GetFileName(fileInfo.FullName), logsFolder);

                // Update the fileinfo
                fileInfo.Refresh();
            }
        }

        /// <summary>
        /// Deletes the oldest logs stored.
        /// </summary>
        /// <param name="filename"> The service's log name </param>
        public static void DeleteOldestLogs(string filename, string logsFolder)
        {
            lock (LogArchiver.FileSyncRoot)
            {
                // Take all archive files
                var archives = Directory.GetFiles(logsFolder, LogArchiver.PrefixArchive + "*.log").Where(f => Path.GetFileName(f).Length == LogArchiver.PrefixArchive.Length + 16 + filename.Length && Path.GetFileName(f).EndsWith("_" + filename, StringComparison.CurrentCultureIgnoreCase)).ToList();

                // Don't delete when the maximum isn't reached yet
                if (archives.Count < LogArchiver.MaxArchiveCount)
                    return;

                var deleteCount = archives.Count - LogArchiver.MaxArchiveCount;

                for (var i = 0; i < deleteCount; i++)
                {
                    FileInfo oldest = null;

                    var lastTimestamp = DateTime.MaxValue;

                    // Find oldest
                    foreach (var f in archives)
                    {
                        var current = new FileInfo(f);

                        // Timestamp
                        var currentTimestamp = current.CreationTimeUtc;

                        // The current is less recent therefore not oldest
                        if (currentTimestamp >= lastTimestamp)
                            continue;

                        oldest = current;
                        lastTimestamp = currentTimestamp;
                    }

                    // Couldn't find any
                    if (oldest == null)
                        break;

                    // Remove from the archives list
                    archives.Remove(oldest.FullName);

                    // Delete the oldest log file
                    oldest.Delete();
                }
            }
        }

        //--------------------------------------------

        /// <summary>
        /// Determines whether the specified log is expired.
        /// </summary>
        /// <param name="logCreationTimestamp"> The log creation timestamp. </param>
        /// <returns> <c>true</c> if the log is expired; <c>false</c> otherwise.</returns>
        public static bool MustArchive(DateTime logCreationTimestamp)
        {
            return DateTime.UtcNow.Subtract(logCreationTimestamp) >= LogArchiver.Expiration;
        }

        //--------------------------------------------

        private static void MergeLogIntoArchive(FileSystemInfo fileInfo, string archiveName)
        {
            using (var writer = new StreamWriter(archiveName, true))
            {
                using (var reader = new StreamReader(fileInfo.FullName))
                {
                    while (!reader.EndOfStream)
                        writer.WriteLine(reader.ReadLine());
                }

                // Delete old log, to allow to start a new one
                LogArchiver.DeleteArchivedLog(fileInfo);
            }
        }

        private static void DeleteArchivedLog(FileSystemInfo fileInfo)
        {
            try
            {
                fileInfo.Delete();
            }
            catch
            {
                // A log that cannot be deleted is emptied and restarted instead, so its content,
                // now in the archive, is not archived again.
                File.WriteAllText(fileInfo.FullName, string.Empty);
                File.SetCreationTimeUtc(fileInfo.FullName, DateTime.UtcNow);
            }
        }
    }
}
