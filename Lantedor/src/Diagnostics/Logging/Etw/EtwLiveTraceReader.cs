using System;
using System.Diagnostics.Eventing.Reader;

namespace Lantedor.Diagnostics.Logging.Etw
{
    /// <summary>
    /// Event arguments sent to the LogReceived event.
    /// </summary>
    public class EtwLogReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Log entry received.
        /// </summary>
        public EtwLogEntry LogEntry { get; private set; }

        /// <summary>Initializes a new instance of the <see cref="EtwLogReceivedEventArgs" /> class.</summary>
        /// <param name="logEntry">The log entry.</param>
        public EtwLogReceivedEventArgs(EtwLogEntry logEntry)
        {
            LogEntry = logEntry;
        }
    }

    /// <summary>
    /// Allows to subscribe to the ETW log entries live.
    /// </summary>
    public class EtwLiveTraceReader : Disposable
    {
        private EventLogWatcher m_watcher;

        public bool IsStarted
        {
            get { return m_watcher.Enabled; }
        }

        public event EventHandler<EtwLogReceivedEventArgs> LogReceived;

        /// <summary>Initializes a new instance of the <see cref="EtwLiveTraceReader" /> class.</summary>
        /// <param name="logName">Name of the log.</param>
        public EtwLiveTraceReader(string logName)
        {
            m_watcher = new EventLogWatcher(logName);
            m_watcher.EventRecordWritten += OnEventRecordWritten;
        }

        /// <summary>
        /// Called when an ETW event has been received.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventRecordWrittenEventArgs"/> instance containing the event data.</param>
        private void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            if (e.EventRecord == null)
            {
                return;
            }

            var eventData = new EtwLogEntry(e.EventRecord);
            LogReceived.Raise(this, new EtwLogReceivedEventArgs(eventData));
        }

        /// <summary>
        /// Starts receiving log events.
        /// </summary>
        public void Start()
        {
            m_watcher.Enabled = true;
        }

        /// <summary>
        /// Stops receiving log events.
        /// </summary>
        public void Stop()
        {
            m_watcher.Enabled = false;
        }

        /// <summary>
        /// Actual method where resources are disposed.
        /// </summary>
        protected override void OnDispose()
        {
            m_watcher.Dispose();
            base.OnDispose();
        }
    }
}
