/*
 * Routes diagnostic messages by severity. GlobalLogger drops any message whose severity is not in
 * its enabled flag set. It then either writes the message to a file through FileLogger and shows a
 * message box, or hands a timestamped line to a registered callback. FileLogger appends under one
 * lock to a timestamp-named file in the Logs folder and switches to a new name once about 20 MB of
 * message text has been written. LogsBuffer is a separate lock-guarded StringBuilder that collects
 * lines and empties itself each time they are read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.UnitSimulator
{
    public static class LoggingHelpers
    {
        /// <summary>
        /// 50MB maximum in our output buffer.  30MB flooded the simulator.
        /// </summary>
        public const int MaxInMemoryLogsLength = 50 * 1024 * 1024;

        /// <summary>
        /// FileLogger compares this against a count of message characters, not bytes, and leaves
        /// out its own timestamp headers; the value is 20,971,520.
        /// </summary>
        public const int MaxLogFileLength = 20 * 1024 * 1024;

        public const String DefaultLogFileName = "UnitSimulator_{0}.log";
        public const String LogFileDateFormat = "yyyy-MM-dd_HH-mm";

        /// <summary>
        /// The format has minute resolution, so two names built within the same minute are
        /// identical.
        /// </summary>
        public static String GetLogFileName(DateTime dateTime)
        {
            return String.Format(DefaultLogFileName, dateTime.ToString(LogFileDateFormat));
        }

        /// <summary>
        /// Matches the signature of GlobalLogger.OnLogLevelChanged, so that method can be
        /// subscribed to it.
        /// </summary>
        public delegate void LogLevelChangedDelegate(LogSeverity logSeverity);
    }


    public static class GlobalLogger
    {
        public delegate void LogReceivedDelegate(String message);

        /// <summary>
        /// When true, messages go to the log file and a message box; when false, they go only to
        /// LogReceivedCallBack.
        /// </summary>
        public static Boolean UseSafeLogging = true;
        public static LogReceivedDelegate LogReceivedCallBack;

        /// <summary>
        /// Holds a combination of flags; Debug is left out by default, so LogDebug output is
        /// dropped until OnLogLevelChanged supplies a set that includes it.
        /// </summary>
        private static LogSeverity EnabledLogSeverities = LogSeverity.Information | LogSeverity.Warning | LogSeverity.Error | LogSeverity.Fatal;
        public static void OnLogLevelChanged(LogSeverity newLogSeverity)
        {
            // Replaces the whole set rather than adding to it, so the caller must pass every
            // severity it wants enabled.
            EnabledLogSeverities = newLogSeverity;
        }

        public static Boolean EnableDebugWriteLine = false;

        public static Boolean LogToMessageBox = true;

        static GlobalLogger()
        {
        }

        public static String DebugWriteLine(String message)
        {
            if (EnableDebugWriteLine)
            {
            }

            return message;
        }

        /// <summary>
        /// MessageBox.Show is modal, so the calling thread blocks until the box is dismissed;
        /// passing logToFile false skips only the file write.
        /// </summary>
        public static void LogSafely(String message, Boolean logToFile = true)
        {
            DebugWriteLine(message);

            if (logToFile)
            {
                FileLogger.LogToFile(message);
            }

            if (LogToMessageBox)
            {
                MessageBox.Show(message, "Unit Simulator internal error");
            }
        }

        private static void Log(LogSeverity logSeverity, String message)
        {
            if (EnabledLogSeverities.HasFlag(logSeverity) == false)
                return;

            if (UseSafeLogging)
            {
                // The message goes out without severity or time; FileLogger adds its own UTC
                // timestamp header.
                LogSafely(message);
            }
            else
            {
                // Produces lines shaped like "<UTC time> Error: text", where the severity is the
                // enum name.
                LogReceivedCallBack(String.Format("{0} {1}: {2}", DateTime.UtcNow, logSeverity, message));
            }
        }

        public static void LogInfo(String message)
        {
            Log(LogSeverity.Information, message);
        }

        public static void LogDebug(String message)
        {
            Log(LogSeverity.Debug, message);
        }

        public static void LogWarning(String message)
        {
            Log(LogSeverity.Warning, message);
        }

        public static void LogError(String message)
        {
            Log(LogSeverity.Error, message);
        }

        public static void LogFatal(String message)
        {
            Log(LogSeverity.Fatal, message);
        }
    }


    public static class FileLogger
    {
        /// <summary>
        /// Serialises the append and the length and file-name bookkeeping, so the rollover decision
        /// is made on a consistent count.
        /// </summary>
        private static readonly Object s_LogFileLock = new Object();

        /// <summary>
        /// Running character count for the current file name; it restarts at zero on each rollover.
        /// </summary>
        private static Int32 s_CurrentLogFileLength;
        /// <summary>
        /// Fixed when the type initialises and renewed only on rollover, so every write goes to one
        /// file until the limit is passed.
        /// </summary>
        private static DateTime DateToUseInLogFileName = DateTime.UtcNow;

        /// <summary>
        /// This is a relative path, so it is resolved against the process's current directory each
        /// time it is used.
        /// </summary>
        public static readonly String LogsDirectory = "Logs";

        static FileLogger()
        {
            try
            {
                if (!System.IO.Directory.Exists(LogsDirectory))
                {
                    System.IO.Directory.CreateDirectory(LogsDirectory);
                }

            }
            catch (Exception e)
            {
                // Passing false stops the failure report from calling back into FileLogger while
                // its type is still initialising.
                GlobalLogger.LogSafely("Failed to Create a logging directory. Reason: " + e, false);
            }
        }

        private static String GetLogPath()
        {
            var logFileName = LoggingHelpers.GetLogFileName(DateToUseInLogFileName);
            return System.IO.Path.Combine(LogsDirectory, logFileName);
        }

        public static void LogToFile(String toLog)
        {

            // Null or empty messages return here without touching the file or the counter.
            if (String.IsNullOrEmpty(toLog))
                return;
            try
            {
                lock (s_LogFileLock)
                {
                    // Each entry is a "[UTC time]:" line followed by the message text.
                    var toWrite = new System.Text.StringBuilder("[").Append(System.DateTime.UtcNow).Append("]:").AppendLine();
                    System.IO.File.AppendAllText(GetLogPath(), toWrite + toLog);
                    s_CurrentLogFileLength += toLog.Length;
                    // For example, once the total passes 20,971,520 characters, the counter resets
                    // and a new timestamp gives the next write a new file name; the write that
                    // crossed the limit stays in the old file.
                    if (s_CurrentLogFileLength > LoggingHelpers.MaxLogFileLength)
                    {
                        s_CurrentLogFileLength = 0;
                        var nextDate = System.DateTime.UtcNow;
                        var minimumNextDate = DateToUseInLogFileName.AddMinutes(1);
                        DateToUseInLogFileName = nextDate > minimumNextDate ? nextDate : minimumNextDate;
                    }
                }
            }
            catch (Exception e)
            {
                // Passing false keeps a failing file write from recursing into LogToFile.
                GlobalLogger.LogSafely("Failed to LogToFile. Reason: " + e, false);
            }
        }
    }

    /// <summary>
    /// Thread-Safe object that log into a in-memory buffer
    /// </summary>
    public class LogsBuffer
    {
        /// <summary>
        /// Also serves as the lock object for every locked member.
        /// </summary>
        private readonly System.Text.StringBuilder m_LogsBuffer = new System.Text.StringBuilder(2000);

        public int Length
        {
            get
            {
                return m_LogsBuffer.Length;
            }
        }

        public void Clear()
        {
            lock (m_LogsBuffer)
            {
                m_LogsBuffer.Clear();
            }
        }

        public void Add(String toLog)
        {
            lock (m_LogsBuffer)
            {
                m_LogsBuffer.AppendLine(toLog);
            }
        }

        /// <summary>
        /// Reading and clearing happen inside one lock, so no line added between the two steps is
        /// lost.
        /// </summary>
        public String GetLogs()
        {
            lock (m_LogsBuffer)
            {
                String logs = m_LogsBuffer.ToString();
                m_LogsBuffer.Clear();
                return logs;
            }
        }
    }
}
