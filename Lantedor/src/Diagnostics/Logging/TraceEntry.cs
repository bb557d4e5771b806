/*
 * The content of one trace before it becomes a LogEntry: message format and arguments, optional
 * detailed message, exception, context, indentation and structured payload.
 */
using System;

namespace Lantedor.Diagnostics.Logging
{
    public class TraceEntry
    {
        public string Format { get; set; }
        public object[] FormatArguments { get; set; }
        public string DetailedFormat { get; set; }
        public object[] DetailedFormatArguments { get; set; }
        public Exception Exception { get; set; }
        public string Context { get; set; }
        public int Indentation { get; set; }
        public object Payload { get; set; }

        public TraceEntry(string message)
            : this(null, message, null)
        {
        }

        public TraceEntry(string format, params object[] formatArguments)
            : this(null, format, formatArguments)
        {
        }

        public TraceEntry(Exception exception, string format, object[] formatArguments)
        {
            Exception = exception;
            Format = format ?? (exception != null ? exception.Message : null);
            FormatArguments = formatArguments;
            if (exception != null)
            {
                DetailedFormat = exception.ToString();
            }
        }

        public TraceEntry SetDetailedMessage(string detailedMessage)
        {
            DetailedFormat = detailedMessage;
            DetailedFormatArguments = null;
            return this;
        }
    }
}
