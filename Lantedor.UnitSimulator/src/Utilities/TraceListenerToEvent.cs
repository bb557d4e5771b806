using System;
using System.Diagnostics;
using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Utilities
{
    /// <summary>
    /// Emits an event for outgoing messages.
    /// </summary>
    [Obsolete]
    public class TraceListenerToEvent : TraceListener
    {
        /// <summary>
        /// Trace listener to event constructor.
        /// </summary>
        public TraceListenerToEvent()
        {
            Name = "Trace";
        }

        /// <summary>
        /// Emits an event when messages are sent.
        /// </summary>
        public event EventHandler<LogArgument> EventLogger;

        /// <summary>
        /// Emits an event logger event when messages are sent.
        /// </summary>
        /// <param name="message">The message</param>
        public override void Write(string message)
        {
            EventLogger?.Invoke(this, new LogArgument(message, LogArgumentSeverity.Debug));
        }

        /// <summary>
        /// Writes a full message and emits an event when messages are sent.
        /// </summary>
        /// <param name="message">The message</param>
        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }
    }
}
