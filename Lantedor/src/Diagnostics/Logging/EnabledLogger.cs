/*
 * A logger bound to one severity that is enabled at the time it is handed out (ILogger.Info,
 * .Debug...), so callers write Logger.Info?.Trace(...) and skip all work at disabled levels.
 */
using System;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Diagnostics.Logging
{
    public struct EnabledLogger
    {
        private readonly ILogger m_logger;
        private readonly LogSeverity m_severity;
        private readonly string m_context;

        public EnabledLogger(ILogger logger, LogSeverity severity)
            : this(logger, severity, null)
        {
        }

        public EnabledLogger(ILogger logger, LogSeverity severity, string context)
        {
            m_logger = logger;
            m_severity = severity;
            m_context = context;
        }

        public LogSeverity Severity
        {
            get { return m_severity; }
        }

        public void Trace(string message)
        {
            Trace(new TraceEntry(null, message, null));
        }

        public void Trace(string message, params object[] messageArgs)
        {
            Trace(new TraceEntry(null, message, messageArgs));
        }

        public void Trace(Exception exception)
        {
            Trace(new TraceEntry(exception, null, null));
        }

        public void Trace(Exception exception, string message)
        {
            Trace(new TraceEntry(exception, message, null));
        }

        public void Trace(Exception exception, string message, params object[] messageArgs)
        {
            Trace(new TraceEntry(exception, message, messageArgs));
        }

        public void Trace(TraceEntry traceEntry)
        {
            if (m_context != null && traceEntry.Context == null)
            {
                traceEntry.Context = m_context;
            }

            m_logger.Trace(m_severity, traceEntry);
        }
    }

    public static class LoggerExtensions
    {
        /// <summary>
        /// Tells whether the logger traces the given single severity.
        /// </summary>
        public static bool IsSeverityEnabled(this ILogger logger, LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Debug: return logger.IsDebugEnabled;
                case LogSeverity.Performance: return logger.IsPerformanceEnabled;
                case LogSeverity.Information: return logger.IsInformationEnabled;
                case LogSeverity.Warning: return logger.IsWarningEnabled;
                case LogSeverity.Error: return logger.IsErrorEnabled;
                case LogSeverity.Fatal: return logger.IsFatalEnabled;
                default: return false;
            }
        }

        public static LogSeverity AddFlag(this LogSeverity severity, LogSeverity flag)
        {
            return severity | flag;
        }

        public static LogSeverity RemoveFlag(this LogSeverity severity, LogSeverity flag)
        {
            return severity & ~flag;
        }
    }
}
