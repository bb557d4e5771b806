/*
 * Copies a LogEntry into a flat object whose properties are strings, ints or a DateTime. The
 * severity enum becomes its integer value and the exception becomes its text. A null thread name
 * and a null exception become empty strings, while the other strings are copied as they are and
 * can stay null.
 */
using System;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Diagnostics.Logging.Targets
{
    /// <summary>
    /// This class is used to pass LogEntry to SqlServerLogger.
    /// </summary>
    internal class SqlServerLogEntry
    {
        public DateTime TimeStamp { get; set; }

        public string AppDomainname { get; set; }

        public string LoggerFullName { get; set; }

        public string LoggerName { get; set; }

        public int LogSeverity { get; set; }

        public string Message { get; set; }

        public string DetailedMessage { get; set; }

        public string Context { get; set; }

        public int ThreadId { get; set; }

        public string ThreadName { get; set; }

        public string Exception { get; set; }

        public SqlServerLogEntry(LogEntry logEntry)
        {
            TimeStamp = logEntry.Timestamp;
            AppDomainname = logEntry.AppDomainName;
            LoggerFullName = logEntry.LoggerFullName;
            LoggerName = logEntry.LoggerName;
            // This stores the enum's underlying number, so renumbering LogSeverity members changes
            // the stored values.
            LogSeverity = (int)logEntry.LogSeverity;
            Message = logEntry.Message;
            DetailedMessage = logEntry.DetailedMessage;
            Context = logEntry.Context;
            ThreadId = logEntry.ThreadId;
            ThreadName = logEntry.ThreadName ?? string.Empty;
            // Exception.ToString includes the type, message, inner exceptions and stack trace.
            Exception = logEntry.Exception == null ? string.Empty : logEntry.Exception.ToString();
        }
    }
}
