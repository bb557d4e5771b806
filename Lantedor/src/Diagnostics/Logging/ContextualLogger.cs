/*
 * Wraps another ILogger and stamps a comma-separated context string onto every trace entry before
 * handing it on. Context starts empty or with a first value, grows through AppendContext and can
 * be swapped wholesale through ReplaceContext. Every trace overload funnels down to a
 * TraceEntry-taking overload per severity, which sets the entry's Context and forwards it. Each
 * overload checks that its level is enabled before building anything, so calls at a disabled level
 * do no work. Severity-specific EnabledLogger values are handed out only for enabled levels and
 * carry the context as it stands when they are created.
 */
using Lantedor.Diagnostics.Logging.Core;
using System;

namespace Lantedor.Diagnostics.Logging
{
    /// <summary>
    /// Class encapsulating logger with context information.
    /// </summary>
    public sealed class ContextualLogger : ILogger, IDisposable
    {
        /// <summary>
        /// Current context text; it is reassigned rather than mutated, so any string already handed
        /// out keeps its old value.
        /// </summary>
        string m_context;
        /// <summary>
        /// Every property, enabled flag and trace call is forwarded to this logger; it is passed
        /// through Guard.NotNull in both constructors.
        /// </summary>
        readonly ILogger m_subLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextualLogger"/> class.
        /// </summary>
        public ContextualLogger(ILogger subLogger)
        {
            Guard.NotNull(subLogger, "subLogger");
            m_subLogger = subLogger;
            // Starting from an empty string, not null, means the first AppendContext stores its
            // argument alone, without a leading separator.
            m_context = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextualLogger"/> class.
        /// Use a formatter to output the context information.
        /// </summary>
        public ContextualLogger(ILogger subLogger, string context)
        {
            Guard.NotNull(subLogger, "subLogger");
            m_subLogger = subLogger;
            // m_context is still null here, so AppendContext takes its else branch and the context
            // becomes exactly the given string.
            AppendContext(context);
        }

        /// <summary>
        /// Appends the context information.
        /// Use a formatter to output the context information.
        /// </summary>
        public void AppendContext(string additionalContext)
        {
            // Null or empty additions are passed to Guard, so appending never adds an empty
            // segment.
            Guard.ArgumentNotNullOrEmptyString(additionalContext, "additionalContext");

            // Existing context is joined with ", ": appending "B" to "A" gives "A, B", and
            // appending "C" then gives "A, B, C".
            if (!string.IsNullOrEmpty(m_context))
            {
                m_context = string.Format("{0}, {1}", m_context, additionalContext);
            }
            else
            {
                m_context = additionalContext;
            }
        }

        /// <summary>
        /// Replaces the current context with the new one.
        /// Use a formatter to output the context information.
        /// </summary>
        public void ReplaceContext(string newContext)
        {
            // No Guard check here, so null or empty can be stored; a later AppendContext treats
            // either as no context and starts over with its argument.
            m_context = newContext;
        }

        /// <summary>
        /// The sub-logger is disposed only when it implements IInstanceLogger; otherwise Dispose
        /// leaves it alone.
        /// </summary>
        public void Dispose()
        {
            if (m_subLogger is IInstanceLogger instanceLogger)
            {
                instanceLogger.Dispose();
            }
        }

        #region Wrappers
        /// <summary>
        /// Identity and level flags come straight from the sub-logger, so this wrapper's enabled
        /// state always matches the wrapped logger's.
        /// </summary>
        public string FullName
        {
            get { return m_subLogger.FullName; }
        }

        public string Name
        {
            get { return m_subLogger.Name; }
        }

        public bool IsDebugEnabled
        {
            get { return m_subLogger.IsDebugEnabled; }
        }

        public bool IsPerformanceEnabled
        {
            get { return m_subLogger.IsPerformanceEnabled; }
        }

        public bool IsInformationEnabled
        {
            get { return m_subLogger.IsInformationEnabled; }
        }

        public bool IsWarningEnabled
        {
            get { return m_subLogger.IsWarningEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return m_subLogger.IsErrorEnabled; }
        }

        public bool IsFatalEnabled
        {
            get { return m_subLogger.IsFatalEnabled; }
        }

        public void TraceDebug(string message)
        {
            // No check here; the three-argument overload makes it, so a disabled level still costs
            // nothing beyond the call.
            TraceDebug(null, message, null);
        }

        public void TraceDebug(string message, params object[] messageArgs)
        {
            if (!IsDebugEnabled) { return; }

            TraceDebug(null, message, messageArgs);
        }

        public void TraceDebug(Exception exception)
        {
            if (!IsDebugEnabled) { return; }

            TraceDebug(exception, null, null);
        }

        public void TraceDebug(Exception exception, string message)
        {
            if (!IsDebugEnabled) { return; }

            TraceDebug(exception, message, null);
        }

        public void TraceDebug(Exception exception, string message, params object[] messageArgs)
        {
            // Checked again before a TraceEntry is allocated, since this overload can also be
            // called directly.
            if (!IsDebugEnabled) { return; }

            TraceDebug(new TraceEntry(exception, message, messageArgs));
        }

        public void TraceDebug(TraceEntry traceEntry)
        {
            // The TraceEntry overload repeats the check because callers may pass an entry they
            // built themselves.
            if (!IsDebugEnabled) { return; }

            // Overwrites whatever Context the entry already held with this wrapper's current
            // context.
            traceEntry.Context = m_context;
            // Debug entries go through the sub-logger's Debug property; the null-conditional skips
            // the call when that property returns null.
            m_subLogger.Debug?.Trace(traceEntry);
        }

        public void TracePerformance(string message)
        {
            TracePerformance(null, message, null);
        }

        public void TracePerformance(string message, params object[] messageArgs)
        {
            if (!IsPerformanceEnabled) { return; }

            TracePerformance(null, message, messageArgs);
        }

        public void TracePerformance(Exception exception)
        {
            if (!IsPerformanceEnabled) { return; }

            TracePerformance(exception, null, null);
        }

        public void TracePerformance(Exception exception, string message)
        {
            if (!IsPerformanceEnabled) { return; }

            TracePerformance(exception, message, null);
        }

        public void TracePerformance(Exception exception, string message, params object[] messageArgs)
        {
            if (!IsPerformanceEnabled) { return; }

            TracePerformance(new TraceEntry(exception, message, messageArgs));
        }

        public void TracePerformance(TraceEntry traceEntry)
        {
            if (!IsPerformanceEnabled) { return; }

            traceEntry.Context = m_context;
            // Same route as Debug, through the sub-logger's Performance property.
            m_subLogger.Performance?.Trace(traceEntry);
        }

        public void TraceInformation(string message)
        {
            TraceInformation(null, message, null);
        }

        public void TraceInformation(string message, params object[] messageArgs)
        {
            if (!IsInformationEnabled) { return; }

            TraceInformation(null, message, messageArgs);
        }

        public void TraceInformation(Exception exception)
        {
            if (!IsInformationEnabled) { return; }

            TraceInformation(exception, null, null);
        }

        public void TraceInformation(Exception exception, string message)
        {
            if (!IsInformationEnabled) { return; }

            TraceInformation(exception, message, null);
        }

        public void TraceInformation(Exception exception, string message, params object[] messageArgs)
        {
            if (!IsInformationEnabled) { return; }

            TraceInformation(new TraceEntry(exception, message, messageArgs));
        }

        public void TraceInformation(TraceEntry traceEntry)
        {
            if (!IsInformationEnabled) { return; }

            traceEntry.Context = m_context;
            // Information goes through the sub-logger's Info property rather than a
            // TraceInformation method.
            m_subLogger.Info?.Trace(traceEntry);
        }

        public void TraceWarning(string message)
        {
            TraceWarning(null, message, null);
        }

        public void TraceWarning(string message, params object[] messageArgs)
        {
            if (!IsWarningEnabled) { return; }

            TraceWarning(null, message, messageArgs);
        }

        public void TraceWarning(Exception exception)
        {
            if (!IsWarningEnabled) { return; }

            TraceWarning(exception, null, null);
        }

        public void TraceWarning(Exception exception, string message)
        {
            if (!IsWarningEnabled) { return; }

            TraceWarning(exception, message, null);
        }

        public void TraceWarning(Exception exception, string message, params object[] messageArgs)
        {
            if (!IsWarningEnabled) { return; }

            TraceWarning(new TraceEntry(exception, message, messageArgs));
        }

        public void TraceWarning(TraceEntry traceEntry)
        {
            if (!IsWarningEnabled) { return; }

            traceEntry.Context = m_context;
            // Warning, Error and Fatal entries are sent to the sub-logger's Trace methods directly
            // instead of through its per-level properties.
            m_subLogger.TraceWarning(traceEntry);
        }

        public void TraceError(string message)
        {
            // The cast picks the overload that takes an Exception first, so the message lands in
            // the message parameter.
            TraceError((Exception)null, message, null);
        }

        public void TraceError(string message, params object[] messageArgs)
        {
            if (!IsErrorEnabled) { return; }

            TraceError((Exception)null, message, messageArgs);
        }

        public void TraceError(Exception exception)
        {
            if (!IsErrorEnabled) { return; }

            TraceError(exception, null, null);
        }

        public void TraceError(Exception exception, string message)
        {
            if (!IsErrorEnabled) { return; }

            TraceError(exception, message, null);
        }

        public void TraceError(Exception exception, string message, params object[] messageArgs)
        {
            if (!IsErrorEnabled) { return; }

            TraceError(new TraceEntry(exception, message, messageArgs));
        }

        public void TraceError(TraceEntry traceEntry)
        {
            if (!IsErrorEnabled) { return; }

            traceEntry.Context = m_context;
            m_subLogger.TraceError(traceEntry);
        }

        public void TraceFatal(string message)
        {
            // As in TraceError, the cast to Exception picks the overload that takes the exception
            // first.
            TraceFatal((Exception)null, message, null);
        }

        public void TraceFatal(string message, params object[] messageArgs)
        {
            if (!IsFatalEnabled) { return; }

            TraceFatal((Exception)null, message, messageArgs);
        }

        public void TraceFatal(Exception exception)
        {
            if (!IsFatalEnabled) { return; }

            TraceFatal(exception, null, null);
        }

        public void TraceFatal(Exception exception, string message)
        {
            if (!IsFatalEnabled) { return; }

            TraceFatal(exception, message, null);
        }

        public void TraceFatal(Exception exception, string message, params object[] messageArgs)
        {
            if (!IsFatalEnabled) { return; }

            TraceFatal(new TraceEntry(exception, message, messageArgs));
        }

        public void TraceFatal(TraceEntry traceEntry)
        {
            if (!IsFatalEnabled) { return; }

            traceEntry.Context = m_context;
            m_subLogger.TraceFatal(traceEntry);
        }

        public void Trace(LogSeverity severity, TraceEntry traceEntry)
        {
            // Level is checked with IsSeverityEnabled for the given severity, then the entry is
            // stamped with context and forwarded with that severity.
            if (!this.IsSeverityEnabled(severity))
            {
                return;
            }

            traceEntry.Context = m_context;
            m_subLogger.Trace(severity, traceEntry);
        }

        public void Assert(bool condition, string message)
        {
            // Asserts are forwarded unchanged; no context is attached to them.
            m_subLogger.Assert(condition, message);
        }


        /// <summary>
        /// Gets instance for debug logger.
        /// </summary>
        public EnabledLogger? Debug
        {
            // Each per-level property delegates to FromLogSeverity, so it is null whenever that
            // level is disabled.
            get { return FromLogSeverity(LogSeverity.Debug); }
        }

        /// <summary>
        /// Gets instance for warning logger.
        /// </summary>
        public EnabledLogger? Warning
        {
            get { return FromLogSeverity(LogSeverity.Warning); }
        }

        /// <summary>
        /// Gets instance for error logger.
        /// </summary>
        public EnabledLogger? Error
        {
            get { return FromLogSeverity(LogSeverity.Error); }
        }

        /// <summary>
        /// Gets instance for fatal logger.
        /// </summary>
        public EnabledLogger? Fatal
        {
            get { return FromLogSeverity(LogSeverity.Fatal); }
        }

        /// <summary>
        /// Gets instance for info logger.
        /// </summary>
        public EnabledLogger? Info
        {
            get { return FromLogSeverity(LogSeverity.Information); }
        }

        /// <summary>
        /// Gets instance for performance logger.
        /// </summary>
        public EnabledLogger? Performance
        {
            get { return FromLogSeverity(LogSeverity.Performance); }
        }

        /// <summary>
        /// Callers can use the result with ?. to skip the call at disabled levels, as this class
        /// does with the sub-logger's properties.
        /// </summary>
        public EnabledLogger? FromLogSeverity(LogSeverity severity)
        {
            if (!this.IsSeverityEnabled(severity))
            {
                // A disabled level yields null rather than a logger that would drop messages.
                return null;
            }

            // The context captured here is the value at this moment; later AppendContext or
            // ReplaceContext calls assign a new string to m_context and do not change the one
            // passed in.
            return new EnabledLogger(this, severity, m_context);
        }

        #endregion

    }
}
