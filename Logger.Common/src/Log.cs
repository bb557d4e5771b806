/*
 * A static facade that forwards each logging, source-management, search, export and configuration
 * call to the ILogClient held in LogClient. Every member reads that field at call time and passes
 * back whatever the client returns, so the field is the only state kept here.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Logger.Internals;

namespace Lantedor.LicensePlateManagement.Logger
{
    public static class Log
    {
        /// <summary>
        /// Public and writable, so callers can assign a different ILogClient; calls made after the
        /// assignment reach the new instance, while a call already running keeps the one it read.
        /// Until then it holds a LogClient created when the class is first used.
        /// </summary>
        public static ILogClient LogClient = new LogClient();

        #region ILogClient members
        public static Collection<Source> Sources
        {
            get
            {
                return LogClient.Sources;
            }
        }

        public static bool ConfigureLogger(SyslogConfiguration config)
        {
            return LogClient.ConfigureLogger(config);
        }

        public static ulong DeleteAllRecords()
        {
            return LogClient.DeleteAllRecords();
        }

        public static string ExportToFile(SearchCriteria searchCriteria)
        {
            return LogClient.ExportToFile(searchCriteria);
        }

        public static long GetSpaceTaken()
        {
            return LogClient.GetSpaceTaken();
        }

        public static bool IsSourceActive(string source)
        {
            return LogClient.IsSourceActive(source);
        }

        /// <summary>
        /// The exception defaults to null so callers may omit it; LogInformation and LogPerformance
        /// accept no exception at all.
        /// </summary>
        public static void LogDebug(string source, string message, Exception exception = null)
        {
            LogClient.LogDebug(source, message, exception);
        }

        public static void LogEntry(LogEntry entry)
        {
            LogClient.LogEntry(entry);
        }

        public static void LogError(string source, string message, Exception exception = null)
        {
            LogClient.LogError(source, message, exception);
        }

        public static void LogInformation(string source, string message)
        {
            LogClient.LogInformation(source, message);
        }

        public static void LogPerformance(string source, string message)
        {
            LogClient.LogPerformance(source, message);
        }

        public static void LogWarning(string source, string message, Exception exception = null)
        {
            LogClient.LogWarning(source, message, exception);
        }

        public static void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            LogClient.RegisterSourceIfNecessary(sourceName, isActive);
        }

        /// <summary>
        /// Shorthand that registers the source as active by passing true to the two-argument
        /// overload.
        /// </summary>
        public static void RegisterSourceIfNecessary(string sourceName)
        {
            RegisterSourceIfNecessary(sourceName, true);
        }

        /// <summary>
        /// The task is handed back from the client without being awaited here, so its completion
        /// and any exception surface at the caller's await.
        /// </summary>
        public static Task<Collection<LogEntry>> SelectAsync(SearchCriteria searchCriteria)
        {
            return LogClient.SelectAsync(searchCriteria);
        }

        public static bool UnregisterSource(string sourceName)
        {
            return LogClient.UnregisterSource(sourceName);
        }

        public static bool UpdateSource(string sourceName, TimeSpan activeTimeSpan)
        {
            return LogClient.UpdateSource(sourceName, activeTimeSpan);
        }

        #endregion
    }
}
