/*
 * Base class for log targets. Initialize builds the settings lookup and a private LogListener,
 * replays the configured add and remove traces onto that listener, and then calls the OnInitialize
 * hook. After that, each entry the listener raises goes to the abstract OnLogReceived. The
 * listener only exists after Initialize, so SubscribeLogger, UnsubscribeLogger and disposal all
 * depend on Initialize having run first.
 */
#region

using System.Collections.Generic;
using Lantedor.Diagnostics.Logging.Core;

#endregion

namespace Lantedor.Diagnostics.Logging.Targets.Core
{
    public abstract class LogTarget : Disposable
    {
        #region Private Fields

        private LogListener m_listener;

        #endregion Private Fields

        #region Protected Properties

        protected LogTargetSettings Settings { get; private set; }

        #endregion Protected Properties

        #region Protected Methods

        protected abstract void OnLogReceived(LogEntry logEntry);

        #endregion Protected Methods

        #region Public Methods

        public void Initialize(params LogTargetSetting[] settings)
        {
            // The params overload wraps loose settings in a config that names the concrete type
            // and has an empty trace list. A target set up this way listens to no loggers until
            // SubscribeLogger is called.
            var config = new LogTargetConfig();
            config.AssemblyQualifiedType = GetType().AssemblyQualifiedName;
            config.Settings = new List<LogTargetSetting>(settings);
            config.Traces = new List<LogTargetTrace>();

            Initialize(config);
        }

        public void Initialize(LogTargetConfig config)
        {
            // LogTargetSettings rejects duplicate keys, so a config that repeats a setting key
            // throws here, before the listener is created.
            Settings = new LogTargetSettings(config.Settings);

            m_listener = new LogListener();
            m_listener.LogReceived += OnListener_LogReceived;

            // Traces are applied in list order. A remove placed after an add for the same severity
            // and logger undoes that add. Trace subclasses other than the two tested here are
            // ignored.
            foreach (var trace in config.Traces)
            {
                if (trace is AddLogTargetTrace)
                {
                    m_listener.SubscribeLogger(trace.Severity, trace.LoggerName);
                }
                else if (trace is RemoveLogTargetTrace)
                {
                    m_listener.UnsubscribeLogger(trace.Severity, trace.LoggerName);
                }
            }

            // The hook runs last, so overrides can already read Settings, and the listener is
            // already subscribed when they run.
            OnInitialize();
        }

        public void SubscribeLogger(LogSeverity logSeverity, string loggerName)
        {
            m_listener.SubscribeLogger(logSeverity, loggerName);
        }

        public void UnsubscribeLogger(LogSeverity logSeverity, string loggerName)
        {
            m_listener.UnsubscribeLogger(logSeverity, loggerName);
        }

        #endregion Public Methods

        #region Private Methods

        protected virtual void OnInitialize() { }

        private void OnListener_LogReceived(object sender, LogReceivedEventArgs e)
        {
            OnLogReceived(e.LogEntry);
        }

        protected override void OnDispose()
        {
            // The handler is detached before the listener is disposed, so nothing reaches
            // OnLogReceived while the target is being torn down.
            m_listener.LogReceived -= OnListener_LogReceived;
            m_listener.Dispose();
            base.OnDispose();
        }

        #endregion Private Methods
    }
}
