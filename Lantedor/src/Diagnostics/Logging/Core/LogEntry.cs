using System;
using System.Linq;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Log entry
    /// </summary>
    public class LogEntry
    {
        private string m_message;    //string representation of the Format with the FormatArguments applied, Null when not accessed
        private string m_detailedMessage; // string representation of the DetailedFormat with the DetailedFormatArguments applied, Null when not accessed
        private string m_jsonPayload;

        /// <summary>
        /// The current application domain name
        /// </summary>
        public string AppDomainName { get; set; }

        /// <summary>
        /// Logger full name
        /// </summary>
        public string LoggerFullName { get; private set; }
        /// <summary>
        /// Logger name
        /// </summary>
        public string LoggerName { get; private set; }
        /// <summary>
        /// Log severity
        /// </summary>
        public LogSeverity LogSeverity { get; private set; }
        /// <summary>
        /// string.Format() compatible Message
        /// </summary>
        public string Format { get; internal set; }
        /// <summary>
        /// string.Format() arguments. Null or Empty when there are no formatting arguments
        /// </summary>
        public object[] FormatArguments { get; internal set; }
        /// <summary>
        /// Optional DetailedMessage: can be null if DetailedMessage was not specified.
        /// </summary>
        public string DetailedFormat { get; internal set; }
        /// <summary>
        /// Null for the lack of arguments for the DetailedMessage.
        /// </summary>
        public object[] DetailedFormatArguments { get; internal set; }
        /// <summary>
        /// When a exception is logged as part of the message, the exception is stored here for propagation purposes. Null is there was no exception.
        /// </summary>
        public Exception Exception { get; internal set; }
        /// <summary>
        /// Context
        /// </summary>
        public string Context { get; internal set; }
        /// <summary>
        /// Log entry timestamp
        /// </summary>
        public DateTime Timestamp { get; internal set; }
        /// <summary>
        /// Thread managed ID
        /// </summary>
        public int ThreadId { get; internal set; }
        /// <summary>
        /// Thread name if set, otherwise empty.
        /// </summary>
        public string ThreadName { get; internal set; }
        /// <summary>
        /// Text indentation
        /// </summary>
        public int Indentation { get; internal set; }
        /// <summary>
        /// Object payload for logs to expose the log content in a structured way.
        /// </summary>
        public object Payload { get; internal set; }

        /// <summary>
        /// Retrieve a string representation of the Format with the FormatArguments applied | this means do not REF or OUT any of the FormatArguments
        /// </summary>
        public string Message
        {
            get
            {
                if (m_message == null)
                {
                    if (FormatArguments == null || FormatArguments.Length == 0)
                    {
                        m_message = Format ?? String.Empty;
                    }
                    else
                    {
                        try
                        {
                            m_message = String.Format(Format, FormatArguments);
                        }
                        catch
                        {
                            m_message = Format + " {" + String.Join(" ", FormatArguments.Select(item => item == null ? String.Empty : item.ToString()).ToArray()) + "}";
                        }
                    }
                }
                return m_message;
            }
        }

        /// <summary>
        /// Retrieve a string representation of the DetailedFormat with the DetailedFormatArguments applied | this means do not REF or OUT any of the DetailedFormatArguments
        /// </summary>
        public string DetailedMessage
        {
            get
            {
                if (m_detailedMessage == null)
                {
                    if (DetailedFormatArguments == null || DetailedFormatArguments.Length == 0)
                    {
                        m_detailedMessage = DetailedFormat ?? String.Empty;
                    }
                    else
                    {
                        try
                        {
                            m_detailedMessage = String.Format(DetailedFormat, DetailedFormatArguments);
                        }
                        catch
                        {
                            m_detailedMessage = DetailedFormat + " {" + String.Join(" ", DetailedFormatArguments.Select(item => item == null ? String.Empty : item.ToString()).ToArray()) + "}";
                        }
                    }
                }
                return m_detailedMessage;
            }
        }

        /// <summary>
        /// JSON representation of a structured payload
        /// </summary>
        public string JsonPayload
        {
            get { return m_jsonPayload ?? (m_jsonPayload = PayloadJsonSerializer.Serialize(Payload, false)); }
        }

        /// <summary>
        /// Log entry constructor
        /// </summary>
        /// <param name="loggerFullName">Logger namespace qualified name</param>
        /// <param name="loggerName">Logger name</param>
        /// <param name="logSeverity">Log severity</param>
        public LogEntry(string loggerFullName, string loggerName, LogSeverity logSeverity)
        {
            LoggerFullName = loggerFullName;
            LoggerName = loggerName;
            LogSeverity = logSeverity;
        }

        /// <summary>
        /// Log entry constructor
        /// </summary>
        /// <param name="appDomainName">The current application domain name</param>
        /// <param name="loggerFullName">Logger namespace qualified name</param>
        /// <param name="loggerName">Logger name</param>
        /// <param name="logSeverity">Log severity</param>
        /// <param name="format">Log entry string.Format() compatible message</param>
        /// <param name="formatArguments">string.Format() arguments. Null or Empty when there are no formatting arguments</param>
        /// <param name="detailedFormat">Optional DetailedMessage: can be null if DetailedMessage was not specified.</param>
        /// <param name="detailedFormatArguments">Null for the lack of arguments for the DetailedMessage.</param>
        /// <param name="exception">When a exception is logged as part of the message, the exception is stored here for propagation purposes. Null is there was no exception.</param>
        /// <param name="context">Context</param>
        /// <param name="timestamp">Log entry timestamp</param>
        /// <param name="threadId">Managed thread ID</param>
        /// <param name="threadName">Thread name. This can be null or empty if thread name was not explicitaly specified</param>
        /// <param name="indentation">Log indentation</param>
        public LogEntry(string appDomainName, string loggerFullName, string loggerName, LogSeverity logSeverity, string format,
            object[] formatArguments, string detailedFormat, object[] detailedFormatArguments, Exception exception,
            string context, DateTime timestamp, int threadId, string threadName, int indentation)
            : this(loggerFullName, loggerName, logSeverity)
        {
            AppDomainName = appDomainName;
            Format = format;
            FormatArguments = formatArguments;
            DetailedFormat = detailedFormat;
            DetailedFormatArguments = detailedFormatArguments;
            Exception = exception;
            Context = context;
            Timestamp = timestamp;
            ThreadId = threadId;
            ThreadName = threadName;
            Indentation = indentation;
        }

        /// <summary>
        /// Human readable JSON representation of a structured payload
        /// </summary>
        public string GetFormattedJsonPayload()
        {
            return PayloadJsonSerializer.Serialize(Payload, true);
        }
    }
}
