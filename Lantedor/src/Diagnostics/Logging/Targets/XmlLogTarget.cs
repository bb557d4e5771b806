/*
 * Writes log entries to XML trace files in LogFolder, one open file at a time, flushing after
 * every entry. Before each write, CreateOrSwitchFileIfNeeded opens a new file when none is open,
 * the day of month has changed or the current file has passed MaximumFileSize. Each new file gets
 * an opening entry and starts a purge on a separate thread. The purge, guarded by a global mutex
 * named after the prefix and folder, deletes the oldest matching files until their total fits
 * TotalMaximumFileSize, then deletes those older than the retention period. Writing and disposal
 * share one lock, so the writer is never replaced or released mid-write.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Targets.Core;
using Lantedor.Threading;

namespace Lantedor.Diagnostics.Logging.Targets
{
    public class XmlLogTarget : LogTarget
    {
        public const string FileExtension = ".gtrace";

        /// <summary>
        /// Number of thrown FileStream attempts after which GetWriter gives up. Files skipped for
        /// being too large do not count toward it.
        /// </summary>
        private const int MaximumFileCreationError = 16;
        /// <summary>
        /// 1024 × 1024 bytes, so the default 100 MB limit is 104,857,600 bytes.
        /// </summary>
        private const long Megabyte = 1048576;

        private readonly object m_lock;
        private XmlTraceWriter m_writer;
        private readonly ILogger m_logger;
        /// <summary>
        /// Local time the current file was opened. Only its day of month is compared for rotation.
        /// </summary>
        private DateTime m_fileCreationTimestamp;
        /// <summary>
        /// Set once GetWriter fails. From then on no file is opened and entries are not written.
        /// </summary>
        private bool m_unableToCreateFile;

        /// <summary>
        /// The file id counts up across calls, so each new file tries the id after the last one
        /// used. Id 1 gets no suffix.
        /// </summary>
        private int m_lastFileId = 0;
        /// <summary>
        /// Named global mutex that lets only one purge run at a time across instances and processes
        /// sharing the same prefix and folder.
        /// </summary>
        private SafeMutex m_deletionMutex;

        public string FilePrefix { get; set; }

        public string LogFolder { get; set; }

        public long MaximumFileSizeInMegabytes { get; set; }

        public long MaximumFileSize
        {
            get { return MaximumFileSizeInMegabytes * Megabyte; }
        }

        public long TotalMaximumFileSizeInMegabytes { get; set; }

        public long TotalMaximumFileSize
        {
            get { return TotalMaximumFileSizeInMegabytes * Megabyte; }
        }

        public int RetentionPeriodInDays { get; set; }

        public XmlLogTarget()
        {
            m_lock = new object();
            FilePrefix = string.Empty;
            LogFolder = "Logs";
            MaximumFileSizeInMegabytes = 100;
            TotalMaximumFileSizeInMegabytes = 1024;
            // -1 turns off the age-based purge; only values above zero are used.
            RetentionPeriodInDays = -1;

            m_logger = GlobalLogManager.CreateInstanceLogger(this);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (Settings.Exists("prefix"))
                FilePrefix = Settings["prefix"];

            if (Settings.Exists("logFolder"))
                LogFolder = Settings["logFolder"];

            long maximumFileSizeInMegabytes;
            if (Settings.Exists("maximumFileSizeInMegabytes") && long.TryParse(Settings["maximumFileSizeInMegabytes"], out maximumFileSizeInMegabytes))
                MaximumFileSizeInMegabytes = maximumFileSizeInMegabytes;

            long totalMaximumFileSizeInMegabytes;
            if (Settings.Exists("totalMaximumFileSizeInMegabytes") && long.TryParse(Settings["totalMaximumFileSizeInMegabytes"], out totalMaximumFileSizeInMegabytes))
                TotalMaximumFileSizeInMegabytes = totalMaximumFileSizeInMegabytes;

            int retentionPeriodInDays;
            if (Settings.Exists("retentionPeriodInDays") && int.TryParse(Settings["retentionPeriodInDays"], out retentionPeriodInDays))
                RetentionPeriodInDays = retentionPeriodInDays;

            // Using the full path makes the mutex name the same for instances that reach one
            // folder through different relative paths.
            string lockableFullPath = Path.GetFullPath(LogFolder);
            bool res;
            m_deletionMutex = SafeMutex.CreateGlobalNamedMutex(false, "GTraceDeletion_" + FilePrefix + lockableFullPath, out res);

            // Subscribes this target to its own logger at Full severity, so entries logged through
            // m_logger also reach OnLogReceived.
            SubscribeLogger(LogSeverity.Full, m_logger.FullName);
        }

        #region Methods

        protected override void OnLogReceived(LogEntry logEntry)
        {
            lock (m_lock)
            {
                // Entries that arrive after disposal are dropped instead of touching a released
                // writer.
                if (IsDisposed)
                    return;

                CreateOrSwitchFileIfNeeded();

                if (m_writer != null)
                {
                    m_writer.Write(logEntry);
                    m_writer.Flush();
                }
            }
        }

        private void CreateOrSwitchFileIfNeeded()
        {
            if (m_unableToCreateFile)
                return;

            // Example triggers: a file opened on the 31st switches on the 1st, and with a 100 MB
            // limit a writer at 104,857,601 bytes switches before the next entry. A file can
            // therefore exceed the limit by one entry.
            if (m_writer == null || m_fileCreationTimestamp.Day != DateTime.Now.Day || m_writer.Position > MaximumFileSize)
            {
                if (m_writer != null)
                    m_writer.Dispose();

                m_writer = GetWriter();

                // This failure is permanent, because m_unableToCreateFile stops all later
                // attempts.
                if (m_writer == null)
                {
                    m_unableToCreateFile = true;
                }
                else
                {
                    m_fileCreationTimestamp = DateTime.Now;
                    // The opening entry goes straight into the new file, not through the logger.
                    WriteLog(LogSeverity.Information, "Log file opened.");

                    // Do this in a different thread in case the delete operation is too long
                    ActionInvoker.NewThread.Invoke(DeleteFilesIfNeeded);
                }
            }
        }

        /// <summary>
        /// Tries successive names until a file opens at or under the size limit, e.g.
        /// Svc_Host_yyyy-MM-dd.gtrace, then the same name with _2, then _3. Returns null if the
        /// folder cannot be created or 16 open attempts throw.
        /// </summary>
        private XmlTraceWriter GetWriter()
        {
            if (!CreateLogFolder())
            {
                return null;
            }

            string fileNamePrefix = GetFileNamePrefix() + "_" + DateTime.Now.ToString("yyyy-MM-dd");
            int errorCount = 0;
            Exception exception = null;
            Stream stream = null;

            while (stream == null)
            {
                m_lastFileId++;

                string fileIdSuffix = m_lastFileId == 1 ? string.Empty : "_" + m_lastFileId.ToString();
                string finalPath = Path.Combine(LogFolder, fileNamePrefix + fileIdSuffix + FileExtension);

                try
                {
                    // Append reuses an existing file of the same name. FileShare.Read lets readers
                    // open the file while it is being written.
                    stream = new FileStream(finalPath, FileMode.Append, FileAccess.Write, FileShare.Read, 65536);
                    // A file already over the limit is closed, and the loop moves on to the next
                    // id.
                    if (stream.Length > MaximumFileSize)
                    {
                        stream.Close();
                        stream = null;
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                    if (++errorCount >= MaximumFileCreationError)
                        break;
                }
            }

            if (stream == null)
            {
                // Only the last exception caught is reported.
                EventLogTarget.Logger.TraceError(exception, "Unable to create XmlLogTarget '{0}'", FilePrefix);
                return null;
            }

            return new XmlTraceWriter(stream);
        }

        private void DeleteFilesIfNeeded()
        {
            bool lockTaken = false;
            try
            {
                // Wait for 0 second in case there are 2 FileListener open (current and pending for dispose)
                lockTaken = m_deletionMutex.WaitOne(0);
                // Returning here skips all deletion. The finally block releases the mutex only
                // when it was actually taken.
                if (!lockTaken)
                    return;

                // List all GTrace files generated by this application
                string searchPattern = GetFileNamePrefix() + "*" + FileExtension;
                // Collects files matching prefix*.gtrace, oldest creation time first, with each
                // size and creation time read once into a list.
                var files = Directory.GetFiles(LogFolder, searchPattern)
                    .Select(
                        filePath =>
                        {
                            var f = new FileInfo(filePath);
                            return new { filePath, file = f };
                        })                     
                    .OrderBy(a => a.file.CreationTime) // Order earlier file first
                    .Select(
                        a =>
                        {
                            return new
                            {
                                FilePath = a.filePath,
                                Length = a.file.Length,
                                CreationTime = a.file.CreationTime
                            };
                        })
                    .ToList();

                long totalSize = files.Sum(item => item.Length);

                // Delete older file until we are less then TotalMaximumFileSize
                var fileEnumerator = files.GetEnumerator();
                // Deletes the oldest files until the total fits. For example, files of 600, 500
                // and 100 MB total 1200 MB against a 1024 MB cap; deleting the 600 MB file leaves
                // 600 MB and the loop stops.
                while (totalSize > TotalMaximumFileSize && fileEnumerator.MoveNext())
                {
                    var file = fileEnumerator.Current;
                    File.Delete(file.FilePath);
                    totalSize -= file.Length;
                }

                if (RetentionPeriodInDays > 0)
                {
                    DateTime deleteTimestamp = DateTime.Now.Date - TimeSpan.FromDays(RetentionPeriodInDays);
                    // The enumerator continues where the size pass stopped, so only files that
                    // pass did not delete are checked. With 7 days, the cutoff is local midnight
                    // seven days before today, and files created before it are deleted.
                    while (fileEnumerator.MoveNext())
                    {
                        var file = fileEnumerator.Current;
                        if (file.CreationTime < deleteTimestamp)
                            File.Delete(file.FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the purge early and is written to the current file as a
                // warning.
                lock (m_lock)
                {
                    if (!IsDisposed)
                        WriteLog(LogSeverity.Warning, "Exception occured while deleting files.", ex);
                }
            }
            finally
            {
                if (lockTaken)
                    m_deletionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Builds the shared start of file names: FilePrefix plus an underscore when it is set,
        /// then the app domain name. For example, Svc and Host give Svc_Host.
        /// </summary>
        private string GetFileNamePrefix()
        {
            // The FilePrefix is added into GetFileNamePrefix()
            string prefix = string.IsNullOrEmpty(FilePrefix) ? string.Empty : FilePrefix + "_" ;

            // When running from Visual Studio, AppDomain.CurrentDomain.FriendlyName return "Name.vshost.exe"
            // This results in weird file named. Replacing the ".vshost." by "." seems small enough to avoid
            // clashing. Further this is only needed if we fail to load AppDomainName.
            string appName = Logger.AppDomainName ?? AppDomain.CurrentDomain.FriendlyName.Replace(".vshost", "");

            // Add the prefix into the fileName
            return prefix + appName;
        }

        /// <summary>
        /// Returns false only if the folder still does not exist after a failed create. If creation
        /// threw but the folder now exists, for instance because another process made it meanwhile,
        /// this counts as success.
        /// </summary>
        private bool CreateLogFolder()
        {
            try
            {
                if (!Directory.Exists(LogFolder))
                {
                    Directory.CreateDirectory(LogFolder);
                }
            }
            catch (Exception ex)
            {
                if (!Directory.Exists(LogFolder))
                {
                    EventLogTarget.Logger.TraceError(ex, "Unable to create LogFolder for XmlLogTarget");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes an entry generated by the target straight into the current file and flushes it.
        /// Does nothing when no file is open.
        /// </summary>
        private void WriteLog(LogSeverity severity, string message, Exception ex = null)
        {
            if (m_writer == null)
                return;

            LogEntry logEntry = CreateLogEntry(severity, message, ex);

            m_writer.Write(logEntry);
            m_writer.Flush();
        }

        private LogEntry CreateLogEntry(LogSeverity severity, string message, Exception ex = null)
        {
            // The timestamp is UTC, and the thread fields come from the calling thread.
            var logEntry = new LogEntry(m_logger.FullName, m_logger.Name, severity)
            {
                Timestamp = DateTime.UtcNow,
                Format = message,
                Exception = ex,
                AppDomainName = AppDomain.CurrentDomain.FriendlyName,
                ThreadId = Thread.CurrentThread.ManagedThreadId,
                ThreadName = Thread.CurrentThread.Name
            };

            return logEntry;
        }

        protected override void OnDispose()
        {
            // Takes the write lock so that no entry is mid-write while the writer, the logger and
            // the purge mutex are released.
            lock (m_lock)
            {
                if (m_writer != null)
                    m_writer.Dispose();

                m_logger.Dispose();

                m_deletionMutex.Close();
            }

            base.OnDispose();
        }

        #endregion
    }
}
