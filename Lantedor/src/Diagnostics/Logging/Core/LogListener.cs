using System;
using System.Linq;
using System.Collections.Generic;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Class used to receive log events from all loggers.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class LogListener : IDisposable
    {
        private readonly object m_lock = new object();
        private readonly PendingSubscriptionCollection m_pendingSubscriptions;
        private readonly PendingRegexSubscriptionCollection m_pendingRegexSubscriptions;

        /// <summary>
        /// Gets the LogManager used by the LogListener.
        /// </summary>
        public LogManager Manager { get; private set; }

        /// <summary>
        /// Any log event received will trigger this event.
        /// </summary>
        public event EventHandler<LogReceivedEventArgs> LogReceived;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogListener"/> class.
        /// </summary>
        public LogListener() : this(LogManager.Instance)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogListener"/> class.
        /// </summary>
        /// <param name="logManager">The log manager.</param>
        public LogListener(LogManager logManager)
        {
            m_pendingSubscriptions = new PendingSubscriptionCollection();
            m_pendingRegexSubscriptions = new PendingRegexSubscriptionCollection();
            Manager = logManager;
            Manager.StaticLoggerAdded += OnLogManager_StaticLoggerAdded;
        }

        /// <summary>
        /// Subscribes for log events of a logger using its name. Useful for blind subscription where the ClassLogger might not be instantiated
        /// </summary>
        /// <param name="logSeverity">A combination of severities that is listened when log event is thrown.</param>
        /// <param name="loggerName">Name (logical or physical or regex pattern) of the logger to watch.</param>
        /// <exception cref="System.ArgumentException">logSeverity</exception>
        public void SubscribeLogger(LogSeverity logSeverity, string loggerName)
        {
            if (logSeverity == LogSeverity.None)
            {
                throw new ArgumentException("LogSeverity cannot be 'None'.", nameof(logSeverity));
            }

            lock (m_lock)
            {
                if (loggerName.Contains("*"))
                {
                    m_pendingRegexSubscriptions.AddPendingSubscription(logSeverity, loggerName, true);
                    var existingLoggers = LoggerLogicalNameParser.GetExistingLoggersFromWildcardName(Manager, loggerName);
                    if (existingLoggers != null)
                    {
                        existingLoggers.ForEach(staticLogger => { staticLogger.AddListener(OnLogger_TraceReceived, logSeverity); });
                        return;
                    }
                }
                else
                {
                    var logger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName);
                    if (logger == null)
                    {
                        if (IsStaticLoggerName(loggerName))
                        {
                            m_pendingSubscriptions.AddPendingSubscription(logSeverity, loggerName, true);
                        }

                        return;
                    }

                    logger.AddListener(OnLogger_TraceReceived, logSeverity);
                }
            }
        }

        /// <summary>
        /// Unsubscribes from log events of a logger using its name.
        /// </summary>
        /// <param name="logSeverity">A combination of severities that is no longer listened when log event is thrown.</param>
        /// <param name="loggerName">Name (logical or physical or regex pattern) of the logger to stop watching.</param>
        /// <exception cref="System.ArgumentException">logSeverity</exception>
        public void UnsubscribeLogger(LogSeverity logSeverity, string loggerName)
        {
            if (logSeverity == LogSeverity.None)
            {
                throw new ArgumentException("LogSeverity cannot be 'None'.", nameof(logSeverity));
            }

            lock (m_lock)
            {
                if (loggerName.Contains("*"))
                {
                    m_pendingRegexSubscriptions.AddPendingSubscription(logSeverity, loggerName, false);
                    var existingLoggers = LoggerLogicalNameParser.GetExistingLoggersFromWildcardName(Manager, loggerName);
                    if (existingLoggers != null)
                    {
                        existingLoggers.ForEach(staticLogger => { staticLogger.RemoveListener(OnLogger_TraceReceived, logSeverity); });
                        return;
                    }
                }
                else
                {
                    var logger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName);
                    if (logger == null)
                    {
                        if (IsStaticLoggerName(loggerName))
                        {
                            m_pendingSubscriptions.AddPendingSubscription(logSeverity, loggerName, false);
                        }

                        return;
                    }

                    logger.RemoveListener(OnLogger_TraceReceived, logSeverity);
                }
            }
        }

        /// <summary>
        /// Get the existing loggers by logical name containing wildcard(*).
        /// </summary>
        /// <param name="loggerName">The logger's logical name that contains a wildcard(*).</param>
        /// <returns>A list of existing logger that match the logical name, or null if logical name doesn't contain any wildcard.</returns>
        public List<Logger> GetExistingLoggersFromWildcardName(string loggerName)
        {
            if (!loggerName.Contains("*"))
            {
                return null;
            }

            var loggers = LoggerLogicalNameParser.GetExistingLoggersFromWildcardName(Manager, loggerName);
            if (loggers != null)
            {
                var result = new List<Logger>();
                loggers.ForEach(staticLogger => { result.Add(staticLogger); });

                return result;
            }

            return new List<Logger>();
        }

        /// <summary>
        /// Get the existing child loggers of the StaticLogger.
        /// </summary>
        /// <param name="loggerName">The logger's logical name.</param>
        /// <returns>The list of Logger that are the child of the LoggerName, or an empty list if the name doesn't exist or isn't a static logger.</returns>
        public List<Logger> GetChildLoggers(string loggerName)
        {
            var staticLogger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName) as StaticLogger;
            if (staticLogger != null)
            {
                return staticLogger.ChildLoggers;
            }

            return new List<Logger>();
        }

        /// <summary>
        /// Get the existing instance loggers of the ClassLogger.
        /// </summary>
        /// <param name="loggerName">The logger's logical name.</param>
        /// <returns>The list of InstanceLogger that are the instance of the LoggerName, or an empty list if the name doesn't exist or isn't a class logger.</returns>
        public List<InstanceLogger> GetChildInstanceLoggers(string loggerName)
        {
            var classLogger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName) as ClassLogger;
            if (classLogger != null)
            {
                return classLogger.InstanceLoggers;
            }

            return new List<InstanceLogger>();
        }
        
        /// <summary>
        /// Get the existing derived loggers of the ClassLogger.
        /// </summary>
        /// <param name="loggerName">The logger's logical name.</param>
        /// <returns>The list of Logger that are the derived from the LoggerName, or an empty list if the name doesn't exist or isn't a class logger.</returns>
        public List<Logger> GetDerivedLoggers(string loggerName)
        {
            var classLogger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName) as ClassLogger;
            if (classLogger != null)
            {
                return classLogger.DerivedLoggers;
            }

            return new List<Logger>();
        }

        /// <summary>
        /// Get the base logger of the ClassLogger.
        /// </summary>
        /// <param name="loggerName">The logger's logical name.</param>
        /// <returns>The base ClassLogger of the LoggerName, or null if the name doesn't exist or isn't a class logger.</returns>
        public ClassLogger GetBaseLogger(string loggerName)
        {
            var classLogger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName) as ClassLogger;
            if (classLogger != null)
            {
                return classLogger.BaseLogger;
            }

            return null;
        }

        /// <summary>
        /// Get the existing debug methods of the logger of the ClassLogger.
        /// </summary>.
        /// <param name="loggerName">The logger's logical name.</param>
        /// <param name="secureContext">Secure context parameter.</param>
        /// <returns>The list of CommandMethodInfo that describe the debug methods, or an empty list if the name doesn't exist or isn't a IDebuggableLogger.</returns>
        public List<CommandMethodInfo> GetDebugMethods(string loggerName, bool secureContext)
        {
            var debuggableLogger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName) as IDebuggableLogger;
            if (debuggableLogger != null)
            {
                return debuggableLogger.GetDebugMethods(secureContext, loggerName);
            }

            return new List<CommandMethodInfo>();
        }

        /// <summary>
        /// Invoke the debug method with the specified arg parameter.
        /// </summary>.
        /// <param name="loggerName">The logger's logical name.</param>
        /// <param name="debugMethod">The debug method's name.</param>
        /// <param name="secureContext">Secure context parameter.</param>
        /// <param name="args">Parameters passed to the debug method.</param>
        /// <returns>The debug method's result.</returns>
        public object InvokeDebugMethod(string loggerName, string debugMethod, bool secureContext, params object[] args)
        {
            var invocationTargets = new List<IDebuggableLogger>();
            var singleLogger = LoggerLogicalNameParser.GetExistingLoggerFromLogicalName(Manager, loggerName) as IDebuggableLogger;
            if (singleLogger != null)
            {
                invocationTargets.Add(singleLogger);
            }

            var staticLoggersFromWildcard = LoggerLogicalNameParser.GetExistingLoggersFromWildcardName(Manager, loggerName)
                                          ?? new List<StaticLogger>();

            foreach (var staticLogger in staticLoggersFromWildcard)
            {
                var debugLogger = staticLogger as IDebuggableLogger;
                if (debugLogger != null)
                {
                    var debugMethods = debugLogger.GetDebugMethods(secureContext, loggerName);
                    if (debugMethods.Any(x => x.MethodName == debugMethod))
                    {
                        invocationTargets.Add(debugLogger);
                    }
                }
            }

            var result = new System.Text.StringBuilder();
            
            foreach (var target in invocationTargets.Where(t => t != null))
            {
                using (LogListenerContext.CreateContextSession(this))
                {
                    result.Append(target.InvokeDebugMethod(debugMethod, secureContext, args));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Callback that permits to subscribe for logs even if logger was not instantiated at the time of subscription call.
        /// </summary>
        /// <param name="sender">The sender logger.</param>
        /// <param name="e">The event arguments.</param>
        private void OnLogManager_StaticLoggerAdded(object sender, LoggerAddedEventArgs e)
        {
            lock (m_lock)
            {
                var rule = m_pendingSubscriptions.GetPendingSubscription(e.Logger.FullName);
                if (rule != null)
                {
                    if (rule.EnabledLogSeverity != LogSeverity.None)
                    {
                        e.Logger.AddListener(OnLogger_TraceReceived, rule.EnabledLogSeverity);
                    }

                    if (rule.DisabledLogSeverity != LogSeverity.None)
                    {
                        e.Logger.RemoveListener(OnLogger_TraceReceived, rule.DisabledLogSeverity);
                    }
                }

                rule = m_pendingRegexSubscriptions.GetPendingSubscription(e.Logger.FullName);
                if (rule != null)
                {
                    if (rule.EnabledLogSeverity != LogSeverity.None)
                    {
                        e.Logger.AddListener(OnLogger_TraceReceived, rule.EnabledLogSeverity);
                    }

                    if (rule.DisabledLogSeverity != LogSeverity.None)
                    {
                        e.Logger.RemoveListener(OnLogger_TraceReceived, rule.DisabledLogSeverity);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a logger creates a trace.
        /// </summary>
        /// <param name="sender">The sending logger.</param>
        /// <param name="e">The traced log event arguments.</param>
        private void OnLogger_TraceReceived(object sender, LogReceivedEventArgs e)
        {
            LogReceived.RaiseWithExceptionHandling(sender, e, ex => { });
        }

        private static bool IsStaticLoggerName(string loggerName)
        {
            return loggerName.IndexOfAny(new[] { '#', '>' }) == -1;
        }

        #region IDisposable Members

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        public bool Disposed { get; private set; }

        /// <summary>
        /// Frees all the resources held by the <see cref="LogListener" />.
        /// </summary>
        public void Dispose()
        {
            if (Disposed)
            {
                return;
            }

            Disposed = true;
            Manager.StaticLoggerAdded -= OnLogManager_StaticLoggerAdded;

            var existingLogger = Manager.GetExistingStaticLogger("root");
            if (existingLogger != null)
            {
                existingLogger.RemoveListener(OnLogger_TraceReceived, LogSeverity.Full);
            }
        }

        #endregion
    }

    /// <summary>
    /// Provides a context for debug method invocation.
    /// </summary>
    public class LogListenerContext
    {
        /// <summary>
        /// Gets the current context. The LogListener used to called the c'tor by this thread.
        /// This can be used inside an invoked debug method to help identify the current caller.
        /// </summary>
        public static LogListener Current => ContextSession.CurrentContext;

        private class ContextSession : IDisposable
        {
            [ThreadStatic]
            private static LogListener s_context;

            private readonly LogListener m_previousContext;

            public static LogListener CurrentContext => s_context;

            public ContextSession(LogListener context)
            {
                m_previousContext = s_context;
                s_context = context;
            }

            public void Dispose()
            {
                s_context = m_previousContext;
            }
        }

        /// <summary>
        /// Creates a new context that is active for the duration of the session.
        /// </summary>
        /// <param name="context">The context.</param>
        public static IDisposable CreateContextSession(LogListener context)
        {
            return new ContextSession(context);
        }
    }
}
