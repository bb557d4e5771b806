/*
 * The log of the HAL service: every class of this assembly logs through Log, which hands each
 * entry to the ILog set with SetLog (the service sets a LogAdapter to the Lantedor logger at start)
 * and falls back to a LogAdapter when nothing was set.
 */
using System;
using Sharp.Logger.Client;

namespace Lantedor.Sharp.Hal
{
    internal static class Log
    {
        private static readonly object s_Lock = new object();
        private static ILog s_iLog;

        public static void SetLog(ILog log)
        {
            lock (s_Lock)
            {
                s_iLog = log;
            }
        }

        public static void LogDebug(string source, string message, Exception exception = null)
        {
            GetLog().LogDebug(source, message, exception);
        }

        public static void LogError(string source, string message, Exception exception = null)
        {
            GetLog().LogError(source, message, exception);
        }

        public static void LogInformation(string source, string message)
        {
            GetLog().LogInformation(source, message);
        }

        public static void LogWarning(string source, string message, Exception exception = null)
        {
            GetLog().LogWarning(source, message, exception);
        }

        public static void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            GetLog().RegisterSourceIfNecessary(sourceName, isActive);
        }

        private static ILog GetLog()
        {
            lock (s_Lock)
            {
                return s_iLog ?? (s_iLog = new LogAdapter());
            }
        }
    }
}
