using System;
using Lantedor.Serialization;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Contains a LogEntry object when a Logger throws a LogEvent.
    /// </summary>
    [DataContract]
    public class LogReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the log entry.
        /// </summary>
        /// <value>
        /// The log entry.
        /// </value>
        [DataMember]
        public LogEntry LogEntry { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="logEntry">The log entry.</param>
        public LogReceivedEventArgs(LogEntry logEntry) => LogEntry = logEntry;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogReceivedEventArgs" /> class.
        /// </summary>
        /// <param name="sc">The sc.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public LogReceivedEventArgs(SerializationConstructor sc)
        {}
    }
}
