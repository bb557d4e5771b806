using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Text;

namespace Lantedor.Diagnostics.Logging.Etw
{
    /// <summary>
    /// Represents a raw log entry read from an ETW trace.
    /// </summary>
    public class EtwLogEntry
    {
        public Core.LogSeverity Severity { get; private set; }
        public DateTime Timestamp { get; private set; }
        public string LoggerName { get; private set; }
        public string LoggerFullName { get; private set; }
        public string Message { get; private set; }
        public string DetailedMessage { get; private set; }
        public string Exception { get; private set; }
        public string Context { get; private set; }        
        public int ThreadId { get; private set; }
        public string ThreadName { get; private set; }
        public string AppDomain { get; private set; }
        public string ProcessName { get; private set; }
        public string Payload { get; private set; }

        internal EtwLogEntry(EventRecord record)
        {
            var properties = record.Properties;
            Severity = (Core.LogSeverity)(UInt32) properties[0].Value;
            Timestamp = (DateTime)properties[1].Value;
            LoggerName = (string)properties[2].Value;
            LoggerFullName = (string)properties[3].Value;
            Message = Decode((string)properties[4].Value);
            DetailedMessage = Decode((string)properties[5].Value);
            Exception = (string)properties[6].Value;
            Context = (string)properties[7].Value;
            ThreadId = (int)properties[8].Value;
            ThreadName = (string)properties[9].Value;
            AppDomain = (string)properties[10].Value;
            ProcessName = (string)properties[11].Value;
            Payload = (string)properties[12].Value;
        }

        private static string Decode(string s)
        {
            return s.Replace('٪', '%');
        }
    }

    /// <summary>
    /// Allows to enumerate the entries of an ETW trace session.
    /// </summary>
    public class EtwTraceReader : Disposable
    {
        private EventLogReader m_reader;

        /// <summary>
        /// Initializes a new instance of the <see cref="EtwTraceReader"/> class.
        /// </summary>
        /// <param name="logName">Name of the log.</param>
        /// <param name="reverseDirection">
        /// If TRUE, specifies that the events will be read in reverse order (for example, from newest events to oldest events).
        /// If FALSE, specifies that the events will be read in forward order (from oldest events to newest events)
        /// </param>
        /// <exception cref="System.ArgumentNullException">logName</exception>
        public EtwTraceReader(string logName, bool reverseDirection = false)
            : this(logName, (string)null, reverseDirection)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtwTraceReader"/> class.
        /// </summary>
        /// <param name="logName">Name of the log.</param>
        /// <param name="since">Start reading since a specific interval.</param>
        /// <param name="reverseDirection">
        /// If TRUE, specifies that the events will be read in reverse order (for example, from newest events to oldest events).
        /// If FALSE, specifies that the events will be read in forward order (from oldest events to newest events)
        /// </param>
        /// <exception cref="System.ArgumentNullException">logName</exception>
        public EtwTraceReader(string logName, TimeSpan since, bool reverseDirection = false)
            : this(logName, GetQuery(DateTime.Now - since, null), reverseDirection)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtwTraceReader"/> class.
        /// </summary>
        /// <param name="logName">Name of the log.</param>
        /// <param name="from">Start time of the log.</param>
        /// <param name="to">End time of the log.</param>
        /// <exception cref="System.ArgumentNullException">logName</exception>
        public EtwTraceReader(string logName, DateTime? from, DateTime? to, bool reverseDirection = false)
            : this(logName, GetQuery(from, to), reverseDirection)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtwTraceReader"/> class.
        /// </summary>
        /// <param name="logName">Name of the log.</param>
        /// <param name="query">Query (See See https://msdn.microsoft.com/en-us/library/windows/desktop/dd996910.aspx)</param>
        /// <param name="reverseDirection">
        /// If TRUE, specifies that the events will be read in reverse order (for example, from newest events to oldest events).
        /// If FALSE, specifies that the events will be read in forward order (from oldest events to newest events)
        /// </param>
        /// <exception cref="System.ArgumentNullException">logName</exception>
        public EtwTraceReader(string logName, string query, bool reverseDirection = false)
        {
            EventLogQuery eventLogQuery = new EventLogQuery(logName, PathType.LogName, query);
            eventLogQuery.ReverseDirection = reverseDirection;
            m_reader = new EventLogReader(eventLogQuery);
        }

        private static string GetQuery(DateTime? from, DateTime? to)
        {
            if (!from.HasValue && !to.HasValue)
                return null;

            StringBuilder sb = new StringBuilder();

            sb.Append("*[System/TimeCreated[");

            if (from.HasValue)
                sb.AppendFormat("@SystemTime>='{0}'", from.Value.ToUniversalTime().ToString("O")); // Format "O" (Round-trip); Kind=UTC, Format="yyyy-MM-ddTHH:mm:ss.fffffffZ"

            if (to.HasValue)
            {
                if (from.HasValue)
                    sb.Append(" and ");
                sb.AppendFormat("@SystemTime<='{0}'", to.Value.ToUniversalTime().ToString("O")); // Format "O" (Round-trip); Kind=UTC, Format="yyyy-MM-ddTHH:mm:ss.fffffffZ"
            }

            sb.Append("]]");

            return sb.ToString();
        }

        /// <summary>
        /// Enumerates the logs from the ETW trace.
        /// </summary>
        /// <returns>IEnumerable&lt;EtwLogEntry&gt;.</returns>
        public IEnumerable<EtwLogEntry> EnumerateLogs()
        {
            EtwLogEntry logEntry;
            while (Read(out logEntry))
                yield return logEntry;
        }

        /// <summary>
        /// Reads the next log from the ETW trace.
        /// </summary>
        /// <param name="logEntry">The log entry.</param>
        /// <returns>
        ///   <c>true</c> if a log entry was successfully read; otherwise, <c>false</c> when the end of the file is reached.
        /// </returns>
        public bool Read(out EtwLogEntry logEntry)
        {
            using (var eventRecord = m_reader.ReadEvent())
            {
                if (eventRecord == null)
                {
                    logEntry = null;
                    return false;
                }

                logEntry = new EtwLogEntry(eventRecord);
                return true;
            }
        }

        /// <summary>
        /// Actual method where resources are disposed.
        /// </summary>
        protected override void OnDispose()
        {
            m_reader.Dispose();
            base.OnDispose();
        }
    }
}
