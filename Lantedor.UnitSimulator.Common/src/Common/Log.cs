/*
 * LogArgument carries one log entry as event arguments: a line, optional details, a severity and
 * an optional exception. Logger creates these entries and sends each one to a single callback with
 * a null sender. A Logger built from another Logger shares that callback and chains the sender
 * prefixes with ">".
 */
using System;

namespace Lantedor.UnitSimulator.Common
{
    public sealed class LogArgument : EventArgs
    {
        public String Details { get; private set; }

        public Exception InnerException { get; private set; }

        public String Line { get; private set; }

        public LogArgumentSeverity Severity { get; private set; }

        /// <summary>
        /// This is true only for the Error and Fatal severities.
        /// </summary>
        public Boolean MustBeLogged
        {
            get { return Severity == LogArgumentSeverity.Error || Severity == LogArgumentSeverity.Fatal; }
        }

        /// <summary>
        /// The overloads marked Obsolete default to Information severity and empty details.
        /// </summary>
        [Obsolete]
        public LogArgument(String line) : this(line, String.Empty, LogArgumentSeverity.Information, null) { }

        public LogArgument(String line, LogArgumentSeverity severity) : this(line, String.Empty, severity, null) { }

        [Obsolete]
        public LogArgument(String line, String details) : this(line, details, LogArgumentSeverity.Information, null) { }

        public LogArgument(String line, String details, LogArgumentSeverity severity) : this(line, details, severity, null) { }

        /// <summary>
        /// This is the only constructor that sets the properties; the others chain to it, passing
        /// null as the exception.
        /// </summary>
        public LogArgument(String line, String details, LogArgumentSeverity severity, Exception innerException)
        {
            this.Details = details;
            this.InnerException = innerException;
            this.Line = line;
            this.Severity = severity;
        }
    }

    public class Logger
    {
        private readonly CallbackDelegate m_loggingCallback;

        public String SenderPrefix { get; set; }

        public Logger(String senderPrefix, CallbackDelegate loggingCallback)
        {
            SenderPrefix = senderPrefix;
            m_loggingCallback = loggingCallback;
        }

        /// <summary>
        /// For example, a parent prefix of "Unit1" and a senderPrefix of "Rtsp" give
        /// "Unit1&gt;Rtsp"; an empty parent prefix gives just "Rtsp". The logger argument must not
        /// be null.
        /// </summary>
        public Logger(String senderPrefix, Logger logger)
        {
            SenderPrefix = String.IsNullOrEmpty(logger.SenderPrefix) ? senderPrefix : logger.SenderPrefix + ">" + senderPrefix;
            m_loggingCallback = logger.m_loggingCallback;
        }

        public delegate void CallbackDelegate(object sender, LogArgument logArgument);

        public String BuildMessage(string prefix, string msg)
        {
            return msg;
        }

        /// <summary>
        /// The format is "yyyy-M-d@HH:mm:ss:fff", so month and day have no leading zeros, and the
        /// time reads like 09:05:03:042.
        /// </summary>
        public static String GetTimeStamp()
        {
            return DateTime.UtcNow.ToString("yyyy-M-d@" + DateTimeHelpers.AccurateTimeFormat);
        }

        public void Log(string prefix, string msg, LogArgumentSeverity logArgumentSeverity)
        {
            // Without a callback, the entry is discarded without any notice.
            if (m_loggingCallback != null)
            {
                m_loggingCallback(null, new LogArgument(BuildMessage(prefix, msg), logArgumentSeverity));
            }
        }

        public void Debug(String msg)
        {
            Log("DEBUG: ", msg, LogArgumentSeverity.Debug);
        }

        public void Info(String msg)
        {
            Log("INFO: ", msg, LogArgumentSeverity.Information);
        }

        public void Fatal(String msg)
        {
            Log("FAILURE: ", msg, LogArgumentSeverity.Fatal);
        }

        public void Error(String msg)
        {
            Log("ERROR: ", msg, LogArgumentSeverity.Error);
        }

        public void Warning(String msg)
        {
            Log("WARNING: ", msg, LogArgumentSeverity.Warning);
        }
    }
}
