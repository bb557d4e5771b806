/*
 * Provides two IPackageLogger implementations for the H.264 library. LogAdapter forwards each call
 * unchanged to the static license-plate Log service. SimpleLog writes to a System.Diagnostics
 * TraceSource instead.
 */
using Sharp.H264.Interfaces;
using System;
using System.Diagnostics;

namespace DualH264Streamer
{
    /// <summary>
    /// Custom Log adapter for H.264 encoding library to LPR Log service
    /// </summary>
    public class LogAdapter : IPackageLogger
    {
        public bool IsSourceActive(string source)
        { return Lantedor.LicensePlateManagement.Logger.Log.IsSourceActive(source); }

        public void LogDebug(string source, string message, Exception exception)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogDebug(source, message, exception);
        }

        public void LogError(string source, string message, Exception exception)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogError(source, message, exception);
        }

        public void LogInformation(string source, string message)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogInformation(source, message);
        }

        public void LogPerformance(string source, string message)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogPerformance(source, message);
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            Lantedor.LicensePlateManagement.Logger.Log.LogWarning(source, message, exception);
        }

        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            Lantedor.LicensePlateManagement.Logger.Log.RegisterSourceIfNecessary(sourceName, isActive);
        }
    }

    /// <summary>
    /// Ignores the source argument on every call and writes all messages to one TraceSource, so
    /// what reaches output depends on the switch and listeners configured for that source name.
    /// </summary>
    internal class SimpleLog : IPackageLogger
    {
        public void LogDebug(string source, string message, Exception exception)
        {
            Log(TraceEventType.Verbose, MessageWithException(message, exception));
        }

        public void LogError(string source, string message, Exception exception)
        {
            Log(TraceEventType.Error, MessageWithException(message, exception));
        }

        public void LogInformation(string source, string message)
        {
            Log(TraceEventType.Information, message);
        }

        /// <summary>
        /// Performance messages use the Information level, so trace filtering cannot separate them
        /// from ordinary information messages.
        /// </summary>
        public void LogPerformance(string source, string message)
        {
            Log(TraceEventType.Information, message);
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            Log(TraceEventType.Warning, MessageWithException(message, exception));
        }

        /// <summary>
        /// Registration does nothing, and IsSourceActive below returns true for any name, so a
        /// caller that checks activity before logging always goes on to log.
        /// </summary>
        public void RegisterSourceIfNecessary(string sourceName, bool isActive) { }

        public bool IsSourceActive(string source)
        {
            return true;
        }

        private void Log(TraceEventType traceEventType, string message)
        {
            // The event id is fixed at 0; only the level and text differ between events.
            m_traceSource.TraceEvent(traceEventType, 0, message);
        }

        private static string MessageWithException(string message, Exception exception)
        {
            // With message "fail" and a non-null exception, the result is "fail", a newline, then
            // the exception's ToString text; a null exception returns the message unchanged.
            return exception == null ? message : message + Environment.NewLine + exception;
        }

        /// <summary>
        /// Each SimpleLog instance creates its own TraceSource named "H264".
        /// </summary>
        private readonly TraceSource m_traceSource = new TraceSource("H264");
    }
}
