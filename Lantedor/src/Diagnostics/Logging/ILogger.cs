/*
 * Contract for a disposable logger with six severities: Debug, Performance, Information, Warning,
 * Error and Fatal. Each severity has an Is...Enabled check, an optional EnabledLogger accessor and
 * six Trace overloads. The overloads take a message, a format with arguments, an exception, an
 * exception with a message, or a prebuilt TraceEntry. Trace(LogSeverity, TraceEntry) is the
 * general form for a severity chosen at run time.
 */
using System;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Diagnostics.Logging
{
    /// <summary>
    /// Defines a logger interface.
    /// </summary>
    public interface ILogger : IDisposable
    {
        String FullName { get; }
        String Name { get; }

        /// <summary>
        /// One flag per LogSeverity bit, from Debug (1) up to Fatal (32). LogSeverity.All is
        /// 4|8|16|32 = 60 and leaves out Debug and Performance, while Full is 63.
        /// </summary>
        Boolean IsDebugEnabled { get; }
        Boolean IsPerformanceEnabled { get; }
        Boolean IsInformationEnabled { get; }
        Boolean IsWarningEnabled { get; }
        Boolean IsErrorEnabled { get; }
        Boolean IsFatalEnabled { get;}

        /// <summary>
        /// Returns an ILogger subset that may have been created from calling Logger.Debug.
        /// </summary>
        EnabledLogger? Debug { get;}
        /// <summary>
        /// Returns an ILogger subset that may have been created from calling Logger.Warning.
        /// </summary>
        EnabledLogger? Warning { get; }
        /// <summary>
        /// Returns an ILogger subset that may have been created from calling Logger.Error.
        /// </summary>
        EnabledLogger? Error { get; }
        /// <summary>
        /// Returns an ILogger subset that may have been created from calling Logger.Fatal.
        /// </summary>
        EnabledLogger? Fatal { get; }
        /// <summary>
        /// Returns an ILogger subset that may have been created from calling Logger.Information.
        /// </summary>
        EnabledLogger? Info { get; }
        /// <summary>
        /// Returns an ILogger subset that may have been created from calling Logger.Performance.
        /// </summary>
        EnabledLogger? Performance { get; }

        /// <summary>
        /// The EnabledLogger? results are Nullable&lt;EnabledLogger&gt;, so EnabledLogger is a
        /// value type and callers must check HasValue before using one. LogSeverity is a flags
        /// enum, so values such as All (60) or None (0) name no single severity.
        /// </summary>
        EnabledLogger? FromLogSeverity(LogSeverity severity);

        void TraceDebug(string message);
        void TraceDebug(string message, params object[] messageArgs);
        void TraceDebug(Exception exception);
        void TraceDebug(Exception exception, string message);
        void TraceDebug(Exception exception, string message, params object[] messageArgs);
        void TraceDebug(TraceEntry traceEntry);

        void TracePerformance(string message);
        void TracePerformance(string message, params object[] messageArgs);
        void TracePerformance(Exception exception);
        void TracePerformance(Exception exception, string message);
        void TracePerformance(Exception exception, string message, params object[] messageArgs);
        void TracePerformance(TraceEntry traceEntry);

        void TraceInformation(string message);
        void TraceInformation(string message, params object[] messageArgs);
        void TraceInformation(Exception exception);
        void TraceInformation(Exception exception, string message);
        void TraceInformation(Exception exception, string message, params object[] messageArgs);
        void TraceInformation(TraceEntry traceEntry);

        void TraceWarning(string message);
        void TraceWarning(string message, params object[] messageArgs);
        void TraceWarning(Exception exception);
        void TraceWarning(Exception exception, string message);
        void TraceWarning(Exception exception, string message, params object[] messageArgs);
        void TraceWarning(TraceEntry traceEntry);

        void TraceError(string message);
        void TraceError(string message, params object[] messageArgs);
        void TraceError(Exception exception);
        void TraceError(Exception exception, string message);
        void TraceError(Exception exception, string message, params object[] messageArgs);
        void TraceError(TraceEntry traceEntry);

        void TraceFatal(string message);
        void TraceFatal(string message, params object[] messageArgs);
        void TraceFatal(Exception exception);
        void TraceFatal(Exception exception, string message);
        void TraceFatal(Exception exception, string message, params object[] messageArgs);
        void TraceFatal(TraceEntry traceEntry);

        /// <summary>
        /// Takes the severity as data, for callers that pick it at run time instead of calling a
        /// Trace... method by name.
        /// </summary>
        void Trace(LogSeverity severity, TraceEntry traceEntry);

        void Assert(Boolean condition, String message);
    }
}
