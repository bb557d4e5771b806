using System;
using System.Text;
using Lantedor.Updater.Shared.Configuration;

namespace Lantedor.Updater.Shared.Diagnostics
{
    public abstract class LoggerBase : IDisposable
    {
        #region Private Fields

        private LoggerBase m_nextLogger;

        #endregion Private Fields

        #region Protected Properties

        /// <summary>
        /// Gets a value indicating whether this instance has been disposed.
        /// </summary>
        protected bool Disposed { get; private set; }

        #endregion Protected Properties

        #region Public Methods

        /// <summary>
        /// Disposes the file writing listeners of the switch logger
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Cleans up resources
        /// </summary>
        /// <param name="disposing"> true if disposing </param>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            Disposed = true;
            if (!disposing)
                return;

            if (m_nextLogger != null)
                m_nextLogger.Dispose();
        }

        /// <summary>
        /// Appends the logger to the head of the chain.
        /// </summary>
        /// <param name="logger"> The logger. </param>
        public void AppendLogger(LoggerBase logger)
        {
            if (logger == null)
                return;

            var current = this;

            // Skip existing loggers of the same type
            var exists = false;
            if (m_nextLogger != null)
                while (current.m_nextLogger != null && !(exists = LoggerBase.IsSameLoggerType(logger, current.m_nextLogger)))
                    current = current.m_nextLogger;

            if (exists)
                return;

            // Add to the chain
            current.m_nextLogger = logger;
        }

        /// <summary>
        /// Removes the logger of the specified type.
        /// </summary>
        /// <param name="loggerType"> The type of the logger. </param>
        public void RemoveLogger(Type loggerType)
        {
            if (loggerType == null)
                return;

            var current = this;

            // Skip existing loggers of the same type
            var exists = false;
            if (m_nextLogger != null)
                while (current.m_nextLogger != null && !(exists = LoggerBase.IsSameLoggerType(loggerType, current.m_nextLogger)))
                    current = current.m_nextLogger;

            if (!exists)
                return;

            // Remove from the chain
            current.m_nextLogger = current.m_nextLogger.m_nextLogger;
        }

        public virtual void WriteDebug(string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteDebug(message);
        }

        public virtual void WriteError(Exception exception)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteError(exception);
        }

        public virtual void WriteError(string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteError(message);
        }

        public virtual void WriteInfo(string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteInfo(message);
        }

        public virtual void WriteWarning(string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteWarning(message);
        }

        public virtual void WriteDebug(TraceSourceType source, string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteDebug(source, message);
        }

        public virtual void WriteError(TraceSourceType source, Exception exception)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteError(source, exception);
        }

        public virtual void WriteError(TraceSourceType source, string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteError(source, message);
        }

        public virtual void WriteInfo(TraceSourceType source, string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteInfo(source, message);
        }

        public virtual void WriteWarning(TraceSourceType source, string message)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteWarning(source, message);
        }

        public virtual void WriteSeparator(TraceSourceType source)
        {
            if (m_nextLogger != null)
                m_nextLogger.WriteSeparator(source);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Formats an exception.
        /// </summary>
        /// <param name="exception"> The exception. </param>
        /// <returns> The formatted exception. </returns>
        protected string PrivateWriteError(Exception exception)
        {
            // Look for inner exceptions
            var innerException = string.Empty;
            if (exception.InnerException != null)
                innerException = PrivateWriteError(exception.InnerException);

            // Build the exception string
            var builder = new StringBuilder();
            builder.Append(exception.Message);
            builder.Append(System.Environment.NewLine);
            builder.Append(exception.StackTrace);
            if (!string.IsNullOrEmpty(innerException))
            {
                builder.Append(System.Environment.NewLine);
                builder.Append(innerException);
            }

            return builder.ToString();
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Determines whether the two loggers are the same type.
        /// </summary>
        /// <param name="l"> The l. </param>
        /// <param name="r"> The r. </param>
        /// <returns> <c>true</c> if they are the same; <c>false</c> otherwise. </returns>
        private static bool IsSameLoggerType(LoggerBase l, LoggerBase r)
        {
            if (r == null)
                return false;

            var aType = l.GetType();
            return IsSameLoggerType(aType, r);
        }

        /// <summary>
        /// Determines whether the specified logger is the same type.
        /// </summary>
        /// <param name="loggerType"> The logger type. </param>
        /// <param name="r"> The r. </param>
        /// <returns> <c>true</c> if they are the same; <c>false</c> otherwise. </returns>
        private static bool IsSameLoggerType(Type loggerType, LoggerBase r)
        {
            if (r == null)
                return false;

            var rType = r.GetType();

            return string.Equals(loggerType.FullName, rType.FullName,
                StringComparison.OrdinalIgnoreCase);
        }

        #endregion Private Methods
    }
}
