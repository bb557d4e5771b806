/*
 * Provides ILog over a TraceSource named by Log.LogSource, plus a static Log facade that the rest
 * of the library calls. SimpleLog ignores the source argument and reports debug and performance
 * messages at Information level. Errors and warnings are reported at their own levels, and any
 * exception text is appended on a new line. The facade creates a SimpleLog on first use unless
 * SetLog has already supplied a logger.
 */
using System;
using System.Diagnostics;

namespace EvoInterfaceControl
{
    public class SimpleLog : ILog
    {
        private readonly TraceSource m_traceSource = new TraceSource(EvoInterfaceControl.Log.LogSource);

        public void LogDebug(string source, string message, Exception exception)
        {
            // Debug is used on normal traffic so we use information for it
            Log(TraceEventType.Information, MessageWithException(message, exception));
        }

        public void LogError(string source, string message, Exception exception)
        {
            Log(TraceEventType.Error, MessageWithException(message, exception));
        }

        public void LogInformation(string source, string message)
        {
            Log(TraceEventType.Information, message);
        }

        public void LogPerformance(string source, string message)
        {
            Log(TraceEventType.Information, message);
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            Log(TraceEventType.Warning, MessageWithException(message, exception));
        }

        /// <summary>
        /// Source registration has no effect, and IsSourceActive always reports true.
        /// </summary>
        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            // Nothing to do
        }

        public bool IsSourceActive(string source)
        {
            return true;
        }

        private void Log(TraceEventType traceEventType, string message)
        {
            m_traceSource.TraceEvent(traceEventType, id: 0, message);
        }

        private static string MessageWithException(string message, Exception exception)
        {
            // A null exception leaves the message as is; otherwise ToString of the exception
            // follows on a new line.
            return exception == null ? message : $"{message}{Environment.NewLine}{exception}";
        }
    }

    internal static class Log
    {
        public const string LogSource = "EvoInterface";
        private static readonly object s_Lock = new object();

        private static ILog s_iLog;

        public static void LogDebug(string message)
        {
            AllocateIfNecessary();

            s_iLog.LogDebug(LogSource, message, exception: null);
        }

        public static void LogError(string message, Exception exception = null)
        {
            AllocateIfNecessary();

            s_iLog.LogError(LogSource, message, exception);
        }

        public static void LogInformation(string message)
        {
            AllocateIfNecessary();

            s_iLog.LogInformation(LogSource, message);
        }

        public static void LogWarning(string message, Exception exception = null)
        {
            AllocateIfNecessary();

            s_iLog.LogWarning(LogSource, message, exception);
        }

        /// <summary>
        /// A null logger is ignored, so the current one, or the lazily created default, stays in
        /// use. A non-null one replaces whatever was set before.
        /// </summary>
        public static void SetLog(ILog log)
        {
            if (log == null)
            {
                return;
            }

            lock (s_Lock)
            {
                s_iLog = log;
            }
        }

        /// <summary>
        /// Double-checked creation: the first check avoids locking once a logger exists, and the
        /// second check under the lock keeps two threads from each creating one.
        /// </summary>
        private static void AllocateIfNecessary()
        {
            if (s_iLog != null)
            {
                return;
            }

            lock (s_Lock)
            {
                if (s_iLog != null)
                {
                    return;
                }

                s_iLog = new SimpleLog();
            }
        }
    }
}
