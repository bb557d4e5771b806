/*
 * Funnels traces from any number of TraceSources into a single log source. The constructor
 * registers that one name with the logger, and RegisterTraceSource only attaches this listener.
 * Each trace override replaces the caller's source with the single name, keeps the original source
 * as a text prefix, and hands off to the base listener.
 */
using System.Diagnostics;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Diagnostics
{
    using Logger = Lantedor.LicensePlateManagement.Logger.Log;

    /// <summary>
    /// Represent a trace log client writer that will just push all the log into a general announced source.
    /// It's used when we need to consolidate all those traces into just one log as the use of the Log client.
    /// doesn't allow THAT MUCH flexibility.
    /// </summary>
    public class LogClientWriterCombinedTraceListener : LogClientWriterTraceListener
    {
        #region Private Fields

        private readonly string m_uniqueSourceName;
        #endregion

        #region Ctor

        public LogClientWriterCombinedTraceListener(string uniqueSourceName, bool isActive = false)
        {
            m_uniqueSourceName = uniqueSourceName;
            // Registered once here, so sources attached later need no registration of their own.
            Logger.RegisterSourceIfNecessary(m_uniqueSourceName, isActive);
        }
        #endregion

        #region Override

        public override void RegisterTraceSource(TraceSource source, bool isActive = false)
        {
            // Does not call the base method, which would register each TraceSource's own name with
            // the logger.
            source.Listeners.Add(this);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            base.TraceData(eventCache, m_uniqueSourceName, eventType, id, $"{source}: {data}");
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            base.TraceData(eventCache, m_uniqueSourceName, eventType, id, $"{source}: {string.Join(", ", data ?? new object[0])}");
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // The prefix goes into the format string, so base formatting keeps it; for example,
            // source "Io", format "Pin {0}" and args {3} log "Io: Pin 3" under the single name.
            base.TraceEvent(eventCache, m_uniqueSourceName, eventType, id, $"{source}: {format}", args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            base.TraceEvent(eventCache, m_uniqueSourceName, eventType, id, $"{source}: {message}");
        }
        #endregion
    }
}
