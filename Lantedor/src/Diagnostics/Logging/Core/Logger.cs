/*
 * Base class of all loggers (namespace, class and instance loggers). A logger keeps, per
 * severity, the handlers that listen to it; a listener added to a logger is also added to all the
 * loggers under it (sub-loggers), and a logger attached under a parent takes the parent's
 * listeners. A trace reaches the handlers registered for its severity as a LogEntry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Lantedor.Diagnostics.Logging.Core
{
    public abstract class Logger : Disposable, ILogger
    {
        private static readonly LogSeverity[] s_severities =
        {
            LogSeverity.Debug, LogSeverity.Performance, LogSeverity.Information,
            LogSeverity.Warning, LogSeverity.Error, LogSeverity.Fatal
        };

        private readonly Dictionary<LogSeverity, List<EventHandler<LogReceivedEventArgs>>> m_handlers =
            new Dictionary<LogSeverity, List<EventHandler<LogReceivedEventArgs>>>();

        private int m_enabledSeverities;

        /// <summary>
        /// Name of the application domain written in every log entry.
        /// </summary>
        public static string AppDomainName { get; set; } = AppDomain.CurrentDomain.FriendlyName;

        public LogManager LogManager { get; private set; }
        public string FullName { get; private set; }
        public string Name { get; private set; }
        public Logger ParentLogger { get; private set; }

        protected HandlerLock HandlersLock { get; private set; }

        protected Logger(LogManager logManager, string fullName, string name, HandlerLock handlersLock)
        {
            LogManager = logManager;
            FullName = fullName;
            Name = name;
            HandlersLock = handlersLock;
        }

        public LogSeverity EnabledSeverities
        {
            get { return (LogSeverity)Volatile.Read(ref m_enabledSeverities); }
        }

        public bool IsDebugEnabled { get { return IsEnabled(LogSeverity.Debug); } }
        public bool IsPerformanceEnabled { get { return IsEnabled(LogSeverity.Performance); } }
        public bool IsInformationEnabled { get { return IsEnabled(LogSeverity.Information); } }
        public bool IsWarningEnabled { get { return IsEnabled(LogSeverity.Warning); } }
        public bool IsErrorEnabled { get { return IsEnabled(LogSeverity.Error); } }
        public bool IsFatalEnabled { get { return IsEnabled(LogSeverity.Fatal); } }

        public EnabledLogger? Debug { get { return FromLogSeverity(LogSeverity.Debug); } }
        public EnabledLogger? Performance { get { return FromLogSeverity(LogSeverity.Performance); } }
        public EnabledLogger? Info { get { return FromLogSeverity(LogSeverity.Information); } }
        public EnabledLogger? Warning { get { return FromLogSeverity(LogSeverity.Warning); } }
        public EnabledLogger? Error { get { return FromLogSeverity(LogSeverity.Error); } }
        public EnabledLogger? Fatal { get { return FromLogSeverity(LogSeverity.Fatal); } }

        public EnabledLogger? FromLogSeverity(LogSeverity severity)
        {
            if (!IsEnabled(severity))
            {
                return null;
            }

            return new EnabledLogger(this, severity);
        }

        private bool IsEnabled(LogSeverity severity)
        {
            return severity != LogSeverity.None && (EnabledSeverities & severity) == severity;
        }

        /// <summary>
        /// Adds a handler for the given severities to this logger and to every logger under it.
        /// </summary>
        public void AddListener(EventHandler<LogReceivedEventArgs> handler, LogSeverity severity)
        {
            using (HandlersLock.WriteLock())
            {
                AddHandlers(handler, severity);
            }

            foreach (var subLogger in GetSubLoggers())
            {
                subLogger.AddListener(handler, severity);
            }
        }

        /// <summary>
        /// Removes a handler for the given severities from this logger and every logger under it.
        /// </summary>
        public void RemoveListener(EventHandler<LogReceivedEventArgs> handler, LogSeverity severity)
        {
            using (HandlersLock.WriteLock())
            {
                foreach (var single in s_severities)
                {
                    List<EventHandler<LogReceivedEventArgs>> list;
                    if ((severity & single) != 0 && m_handlers.TryGetValue(single, out list))
                    {
                        list.Remove(handler);
                        if (list.Count == 0)
                        {
                            m_handlers.Remove(single);
                        }
                    }
                }

                UpdateEnabledSeverities();
            }

            foreach (var subLogger in GetSubLoggers())
            {
                subLogger.RemoveListener(handler, severity);
            }
        }

        /// <summary>
        /// Attaches a logger under this one: it takes this logger's listeners. The caller holds
        /// this logger's handlers lock.
        /// </summary>
        protected void SetParentLogger(Logger logger)
        {
            logger.ParentLogger = this;
            var inherited = m_handlers.SelectMany(pair => pair.Value.Select(handler => new { pair.Key, handler })).ToList();
            foreach (var item in inherited)
            {
                logger.AddListener(item.handler, item.Key);
            }
        }

        /// <summary>
        /// Gets the loggers under this one.
        /// </summary>
        protected abstract IEnumerable<Logger> GetSubLoggers();

        private void AddHandlers(EventHandler<LogReceivedEventArgs> handler, LogSeverity severity)
        {
            foreach (var single in s_severities)
            {
                if ((severity & single) == 0)
                {
                    continue;
                }

                List<EventHandler<LogReceivedEventArgs>> list;
                if (!m_handlers.TryGetValue(single, out list))
                {
                    list = new List<EventHandler<LogReceivedEventArgs>>();
                    m_handlers.Add(single, list);
                }

                if (!list.Contains(handler))
                {
                    list.Add(handler);
                }
            }

            UpdateEnabledSeverities();
        }

        private void UpdateEnabledSeverities()
        {
            var enabled = LogSeverity.None;
            foreach (var pair in m_handlers)
            {
                if (pair.Value.Count > 0)
                {
                    enabled |= pair.Key;
                }
            }

            Volatile.Write(ref m_enabledSeverities, (int)enabled);
        }

        public void Trace(LogSeverity severity, TraceEntry traceEntry)
        {
            if (traceEntry == null || !IsEnabled(severity))
            {
                return;
            }

            EventHandler<LogReceivedEventArgs>[] handlers;
            using (HandlersLock.ReadLock())
            {
                List<EventHandler<LogReceivedEventArgs>> list;
                if (!m_handlers.TryGetValue(severity, out list) || list.Count == 0)
                {
                    return;
                }

                handlers = list.ToArray();
            }

            var thread = Thread.CurrentThread;
            var logEntry = new LogEntry(AppDomainName, FullName, Name, severity, traceEntry.Format,
                traceEntry.FormatArguments, traceEntry.DetailedFormat, traceEntry.DetailedFormatArguments,
                traceEntry.Exception, traceEntry.Context, DateTime.UtcNow, thread.ManagedThreadId,
                thread.Name ?? string.Empty, traceEntry.Indentation);
            logEntry.Payload = traceEntry.Payload;

            var args = new LogReceivedEventArgs(logEntry);
            foreach (var handler in handlers)
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex) when (!Guard.IsFatalException(ex))
                {
                }
            }
        }

        public void TraceDebug(string message) { Trace(LogSeverity.Debug, null, message, null); }
        public void TraceDebug(string message, params object[] messageArgs) { Trace(LogSeverity.Debug, null, message, messageArgs); }
        public void TraceDebug(Exception exception) { Trace(LogSeverity.Debug, exception, null, null); }
        public void TraceDebug(Exception exception, string message) { Trace(LogSeverity.Debug, exception, message, null); }
        public void TraceDebug(Exception exception, string message, params object[] messageArgs) { Trace(LogSeverity.Debug, exception, message, messageArgs); }
        public void TraceDebug(TraceEntry traceEntry) { Trace(LogSeverity.Debug, traceEntry); }

        public void TracePerformance(string message) { Trace(LogSeverity.Performance, null, message, null); }
        public void TracePerformance(string message, params object[] messageArgs) { Trace(LogSeverity.Performance, null, message, messageArgs); }
        public void TracePerformance(Exception exception) { Trace(LogSeverity.Performance, exception, null, null); }
        public void TracePerformance(Exception exception, string message) { Trace(LogSeverity.Performance, exception, message, null); }
        public void TracePerformance(Exception exception, string message, params object[] messageArgs) { Trace(LogSeverity.Performance, exception, message, messageArgs); }
        public void TracePerformance(TraceEntry traceEntry) { Trace(LogSeverity.Performance, traceEntry); }

        public void TraceInformation(string message) { Trace(LogSeverity.Information, null, message, null); }
        public void TraceInformation(string message, params object[] messageArgs) { Trace(LogSeverity.Information, null, message, messageArgs); }
        public void TraceInformation(Exception exception) { Trace(LogSeverity.Information, exception, null, null); }
        public void TraceInformation(Exception exception, string message) { Trace(LogSeverity.Information, exception, message, null); }
        public void TraceInformation(Exception exception, string message, params object[] messageArgs) { Trace(LogSeverity.Information, exception, message, messageArgs); }
        public void TraceInformation(TraceEntry traceEntry) { Trace(LogSeverity.Information, traceEntry); }

        public void TraceWarning(string message) { Trace(LogSeverity.Warning, null, message, null); }
        public void TraceWarning(string message, params object[] messageArgs) { Trace(LogSeverity.Warning, null, message, messageArgs); }
        public void TraceWarning(Exception exception) { Trace(LogSeverity.Warning, exception, null, null); }
        public void TraceWarning(Exception exception, string message) { Trace(LogSeverity.Warning, exception, message, null); }
        public void TraceWarning(Exception exception, string message, params object[] messageArgs) { Trace(LogSeverity.Warning, exception, message, messageArgs); }
        public void TraceWarning(TraceEntry traceEntry) { Trace(LogSeverity.Warning, traceEntry); }

        public void TraceError(string message) { Trace(LogSeverity.Error, null, message, null); }
        public void TraceError(string message, params object[] messageArgs) { Trace(LogSeverity.Error, null, message, messageArgs); }
        public void TraceError(Exception exception) { Trace(LogSeverity.Error, exception, null, null); }
        public void TraceError(Exception exception, string message) { Trace(LogSeverity.Error, exception, message, null); }
        public void TraceError(Exception exception, string message, params object[] messageArgs) { Trace(LogSeverity.Error, exception, message, messageArgs); }
        public void TraceError(TraceEntry traceEntry) { Trace(LogSeverity.Error, traceEntry); }

        public void TraceFatal(string message) { Trace(LogSeverity.Fatal, null, message, null); }
        public void TraceFatal(string message, params object[] messageArgs) { Trace(LogSeverity.Fatal, null, message, messageArgs); }
        public void TraceFatal(Exception exception) { Trace(LogSeverity.Fatal, exception, null, null); }
        public void TraceFatal(Exception exception, string message) { Trace(LogSeverity.Fatal, exception, message, null); }
        public void TraceFatal(Exception exception, string message, params object[] messageArgs) { Trace(LogSeverity.Fatal, exception, message, messageArgs); }
        public void TraceFatal(TraceEntry traceEntry) { Trace(LogSeverity.Fatal, traceEntry); }

        private void Trace(LogSeverity severity, Exception exception, string message, object[] messageArgs)
        {
            if (!IsEnabled(severity))
            {
                return;
            }

            Trace(severity, new TraceEntry(exception, message, messageArgs));
        }

        /// <summary>
        /// Traces an error when the condition is false.
        /// </summary>
        public void Assert(bool condition, string message)
        {
            if (!condition)
            {
                TraceError(new TraceEntry("Assertion failed: " + message).SetDetailedMessage(new StackTrace(1, true).ToString()));
            }
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
