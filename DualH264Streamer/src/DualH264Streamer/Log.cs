/*
 * Routes encoder log calls to a shared IPackageLogger, which is a SimpleLog created on first use
 * unless SetLog installs another. Error, warning and information calls first ask LogMute whether
 * logging is allowed. LogMute counts each of those calls toward its rate limit and itself logs
 * back through this class. Debug calls bypass that check.
 */
using System;
using Sharp.H264.Interfaces;

namespace DualH264Streamer
{
    internal static class Log
    {
        #region Fields

        public const string Source = "Video Encoder";
        /// <summary>
        /// Evaluates to "Video Encoder (Verbose)", the source used by the one-argument LogDebug.
        /// </summary>
        public const string SourceVerbose = Source + " (Verbose)";

        /// <summary>
        /// Stays null until SetLog or the first logging call, so every public method allocates
        /// before dereferencing it.
        /// </summary>
        private static IPackageLogger s_iLog;
        private static readonly object s_Lock = new object();

        #endregion

        #region Publics

        /// <summary>
        /// Neither debug overload consults LogMute, so debug output is never muted and never counts
        /// toward the rate limit.
        /// </summary>
        public static void LogDebug(string sourceName, string message)
        {
            AllocateIfNecessary();
            s_iLog.LogDebug(sourceName, message, null);
        }

        public static void LogDebug(string message)
        {
            AllocateIfNecessary();
            s_iLog.LogDebug(SourceVerbose, message, null);
        }

        public static void LogError(string sourceName, string message, Exception exception)
        {
            // Each call counts one log toward the per-minute limit, even while muted.
            if (LogMute.IsLogAllowed()) {
                AllocateIfNecessary();
                s_iLog.LogError(sourceName, message, exception);
            }
        }

        public static void LogError(string message, Exception exception = null)
        {
            if (LogMute.IsLogAllowed()) {
                AllocateIfNecessary();
                s_iLog.LogError(Source, message, exception);
            }
        }

        public static void LogInformation(string sourceName, string message)
        {
            if (LogMute.IsLogAllowed()) {
                AllocateIfNecessary();
                s_iLog.LogInformation(sourceName, message);
            }
        }

        public static void LogInformation(string message)
        {
            if (LogMute.IsLogAllowed()) {
                AllocateIfNecessary();
                s_iLog.LogInformation(Source, message);
            }
        }

        public static void LogWarning(string sourceName, string message, Exception exception)
        {
            if (LogMute.IsLogAllowed()) {
                AllocateIfNecessary();
                s_iLog.LogWarning(sourceName, message, exception);
            }
        }

        public static void LogWarning(string message, Exception exception = null)
        {
            if (LogMute.IsLogAllowed()) {
                AllocateIfNecessary();
                s_iLog.LogWarning(Source, message, exception);
            }
        }

        /// <summary>
        /// A null logger is ignored and the current logger stays in place.
        /// </summary>
        public static void SetLog(IPackageLogger log)
        {
            if (log == null) {
                return;
            }

            lock (s_Lock) {
                s_iLog = log;
            }

            // Registers the verbose source as inactive on each logger passed in.
            log.RegisterSourceIfNecessary(SourceVerbose, false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The inner null check inside the lock keeps two racing threads from both creating a
        /// SimpleLog or replacing a logger that SetLog just installed.
        /// </summary>
        private static void AllocateIfNecessary()
        {
            if (s_iLog != null) {
                return;
            }

            lock (s_Lock) {
                if (s_iLog != null) {
                    return;
                }

                s_iLog = new SimpleLog();
            }
        }

        public static void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            AllocateIfNecessary();
            s_iLog.RegisterSourceIfNecessary(sourceName, isActive);
        }
        #endregion
    }
}
