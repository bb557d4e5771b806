/*
 * Formats diagnostic entries as text and appends them to a log file, opening a new file when the
 * day of month changes or the line limit is reached. The constructor cleans the prefix and settles
 * on a usable folder once. Each WriteLog call goes through Write, which asks SwitchFile whether
 * the current file must be closed; CreateLogFile then opens the next file and starts a background
 * pass that deletes old files. The writer, the line count and the creation day are shared state
 * guarded by one lock, and logging failures are swallowed so callers never see them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lantedor.Diagnostics.Logging.Core
{
    public class LogFileWriter
    {
        /// <summary>
        /// Marker value for LogMaxLine meaning no line limit; SwitchFile then starts a new file
        /// only when the day changes.
        /// </summary>
        public const int UndefinedMaxLine = -1;
        private readonly object m_syncRoot = new object();
        /// <summary>
        /// Day of month of the current file. It starts at 0, so the first file gets the plain date
        /// name and a later file on the same day gets a time-stamped name.
        /// </summary>
        private int m_dayOfCreation;
        private StreamWriter m_streamWriter;
        /// <summary>
        /// Line count of the current file, including lines already in a file that is appended to,
        /// so the limit covers the whole file.
        /// </summary>
        private int m_nbOfLines;

        public int DaysToKeepLogFiles { get; set; }

        public string FilePrefix { get; set; }

        public string LogFolder { get; set; }

        public int LogMaxLine { get; set; }

        public LogFileWriter(string prefix, int daysToKeepLogFiles, int logMaxLine)
            : this(prefix, daysToKeepLogFiles, logMaxLine, string.Empty)
        {
        }

        public LogFileWriter(string prefix, int daysToKeepLogFiles, int logMaxLine, string logFolder)
        {
            FilePrefix = prefix;
            DaysToKeepLogFiles = daysToKeepLogFiles;
            LogMaxLine = logMaxLine;
            LogFolder = logFolder;
            // No file is opened here; the first Write opens one through SwitchFile.
            Initialize();
        }

        public void Dispose()
        {
            lock (m_syncRoot)
            {
                if (m_streamWriter != null)
                {
                    m_streamWriter.Dispose();
                    // Leaving null lets a later Write open a new file through SwitchFile.
                    m_streamWriter = null;
                }
            }
        }

        public void WriteLog(LogEntry logEntry)
        {
            StringBuilder builder = new StringBuilder();
            // Holds the time of day only; the date is carried by the file name.
            builder.Append(logEntry.Timestamp.ToLocalTime().ToString("HH:mm:ss:ffff"));
            builder.Append(" - ");
            builder.Append(logEntry.LoggerName);
            builder.Append(" (");
            builder.Append(logEntry.LogSeverity.ToString());
            builder.Append(")");
            builder.Append(": ");
            builder.Append(logEntry.Message);

            // When DetailedMessage is empty, no details section is added; otherwise the details
            // follow the headline on their own lines.
            if (logEntry.DetailedMessage != string.Empty)
            {
                builder.AppendLine();
                builder.AppendLine("Detailed Message:");
                builder.AppendLine(logEntry.DetailedMessage);
            }

            if (logEntry.Exception != null)
            {
                builder.AppendLine();
                builder.AppendLine("Exception:");
                builder.AppendLine(logEntry.Exception.ToString());
            }

            Write(builder.ToString());
        }

        private static string MakeValidFileName(string name)
        {
            // Escaping keeps each invalid character literal inside the regex character class, so
            // every such character in the name becomes an underscore.
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string invalidRegStr = string.Format(@"[{0}]", invalidChars);
            return Regex.Replace(name, invalidRegStr, "_");
        }

        private void CreateLogFile()
        {
            DateTime now = DateTime.Now;
            string path;

            // Create Path
            if (m_dayOfCreation != now.Day)
            {
                // The first file of a day is named prefix_yyyy-MM-dd. A file opened later that
                // same day, after the line limit was reached, adds -HH-mm-ss so the full file is
                // not reused.
                path = Path.Combine(LogFolder, string.Format("{0}_{1:0000}-{2:00}-{3:00}", FilePrefix, now.Year, now.Month, now.Day));
            }
            else
            {
                path = Path.Combine(LogFolder, string.Format("{0}_{1:0000}-{2:00}-{3:00}-{4:00}-{5:00}-{6:00}", FilePrefix, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));
            }

            lock (m_syncRoot)
            {
                // Recorded inside the lock so that SwitchFile compares later writes against this
                // day.
                m_dayOfCreation = now.Day;

                // Try to find a file not already in use by another instance of sharp log.
                for (int i = 1; i <= 10; ++i)
                {
                    string filePath;

                    // Candidates are path.log, then path(2).log through path(10.log; the first one
                    // that opens for appending is used.
                    if (i == 1)
                    {
                        filePath = path + ".log";
                    }
                    else
                    {
                        filePath = path + "(" + i.ToString() + ").log";
                    }

                    try
                    {
                        // Count lines in file
                        m_nbOfLines = 0;
                        // Counting existing lines makes the limit include earlier content when
                        // appending.
                        if (File.Exists(filePath))
                        {
                            using (StreamReader reader = File.OpenText(filePath))
                            {
                                while (reader.ReadLine() != null)
                                    m_nbOfLines++;
                            }
                        }

                        // Append mode. Only an IOException moves on to the next candidate; any
                        // other exception reaches the catch in Write.
                        m_streamWriter = new StreamWriter(filePath, true, Encoding.UTF8);
                        break;
                    }
                    catch (IOException)
                    {
                        // it couldn't open this file for writing (probably in use), try another file.
                    }
                }

                // If couldn't find a file not in use, use this file anyway and catch exception if required.
                if (m_streamWriter == null)
                {
                    try
                    {
                        // Last candidate, which tags the name with the process id in square
                        // brackets.
                        m_streamWriter = new StreamWriter(path + "[" + Process.GetCurrentProcess().Id + "].log", true, Encoding.UTF8);
                    }
                    catch (IOException)
                    {
                        // Don't throw in production/release code
                    }
                }


                // Set to NULL writer if the file is still unavailable
                if (m_streamWriter == null)
                {
                    // StreamWriter.Null discards output, so writes succeed silently while the line
                    // count still grows toward the next switch.
                    m_streamWriter = StreamWriter.Null;
                }

                // The opening marker counts as one line of the file.
                m_streamWriter.WriteLine("{0} - **** Opening log. ****", DateTime.Now.TimeOfDay);
                m_streamWriter.Flush();
                ++m_nbOfLines;
            }

            // Launch a background delete of the oldest log file
            Thread deleteThread = new Thread(DeleteOldLogFiles);
            // A background thread keeps cleanup off the writing path and does not keep the process
            // alive at exit.
            deleteThread.IsBackground = true;
            deleteThread.Name = "DeleteOldLogFiles";
            deleteThread.Start();
        }

        private void DeleteOldLogFiles(object state)
        {
            try
            {
                // Files last written before now minus DaysToKeepLogFiles are deleted. For example,
                // with 7, a file written eight days ago goes and one written six days ago stays.
                DateTime outdated = DateTime.Now.AddDays(-DaysToKeepLogFiles);
                // Matches every .log file whose name starts with the prefix, including the
                // numbered and process-id variants.
                string strFileFilter = FilePrefix + "*.log";
                string[] logfiles = Directory.GetFiles(LogFolder, strFileFilter);
                foreach (string entry in logfiles)
                {
                    FileInfo currFile = new FileInfo(entry);
                    if (currFile.LastWriteTime < outdated)
                    {
                        File.Delete(entry);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends the pass, and it is reported only to Trace listeners.
                Trace.WriteLine("ServiceTraceListener.DeleteOldLogFiles EXCEPTION: " + e.Message);
            }
        }

        private void Initialize()
        {
            // Create a file prefix
            // Needs to be converted to VALID FILE NAME here, because we never
            // call SwitchFile inside the constructor
            string desiredPrefix = FilePrefix ?? string.Empty;
            FilePrefix = MakeValidFileName(desiredPrefix);

            string logPath = LogFolder;
            try
            {
                // Construct the Log Path
                if (string.IsNullOrEmpty(logPath))
                {
                    // A null or empty folder falls back to a Logs subfolder of the application
                    // base directory.
                    logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs") + Path.DirectorySeparatorChar;
                }
                else if (Directory.Exists(logPath) == false)
                {
                    // Check if we have an absolute path and create the directory if it doesn't exist.
                    Directory.CreateDirectory(LogFolder);
                }
            }
            catch
            {
                // Any exception while checking or creating the given folder also leads to that
                // default.
                logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs") + Path.DirectorySeparatorChar;
            }

            // Ensure the directory exist.
            try
            {
                if (Directory.Exists(logPath) == false)
                {
                    Directory.CreateDirectory(logPath);
                }
            }
            catch
            {
                // Will be set with default app domain directory later.
            }

            // Ensure the path is accessible otherwise use the default app domain directory
            if (Directory.Exists(logPath) == false)
            {
                // The last fallback is the base directory itself, used when the chosen folder
                // still does not exist.
                logPath = AppDomain.CurrentDomain.BaseDirectory;
            }

            LogFolder = logPath;
        }

        private void SwitchFile()
        {
            lock (m_syncRoot)
            {
                // Check if we need to close the actual file, have a max of 24 hours logging per file.
                if (m_streamWriter != null)
                {
                    // The current file is kept on the same day while under the limit. For example,
                    // with LogMaxLine 500, a count of 499 returns, and at 500 a new file starts.
                    if (m_dayOfCreation == DateTime.Now.Day)
                    {
                        if (LogMaxLine == UndefinedMaxLine || m_nbOfLines < LogMaxLine)
                            return;
                    }

                    // Writes a closing marker into the old file before it is closed.
                    m_streamWriter.WriteLine("{0} - **** Closing log, switching to new log file. ****", DateTime.Now.TimeOfDay);
                    m_streamWriter.Flush();
                    m_streamWriter.Close();
                    m_streamWriter = null;
                }

                // CreateLogFile takes the same lock again; Monitor locks are reentrant for the
                // same thread, so this does not block.
                CreateLogFile();
            }
        }

        private void Write(string message)
        {
            try
            {
                // Runs before every write, so the check uses the count left by the previous
                // message.
                SwitchFile();

                lock (m_syncRoot)
                {
                    if (m_streamWriter != null)
                    {
                        m_streamWriter.WriteLine(message);
                        m_streamWriter.Flush();
                        // Counts the pieces from splitting on CRLF and LF: "a\r\nb" adds 2, and
                        // the empty piece after a trailing newline also counts.
                        m_nbOfLines += message.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None).Length;
                    }
                }
            }
            catch
            {
                // To prevent critical exception while logging...
            }
        }
    }
}
