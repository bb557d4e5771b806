/*
 * Contract for a named trace logger that filters messages by DeadCodeLogger.TraceLevel and can
 * also host debug objects. IsTraceEnabled, ToggleTrace and EnableAllTraces control the level
 * filter, while the error, warning, information, performance and forced variants take no level
 * argument. Objects registered with AddObject expose methods that InvokableMethods lists and
 * InvokeMethod calls by name with a parameter string, with a flag that allows secured methods.
 * Every AddObject needs a matching RemoveObject. Output reaches subscribers through TraceReceived
 * as plain text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lantedor.Diagnostics.DeadCodeDebug
{
    /// <summary>
    /// Each Trace, TraceAssert, Write and WriteLine group pairs a plain-message form with a
    /// format-plus-arguments form, and some add an exception.
    /// </summary>
    public interface IDeadCodeLogger
    {
        /// <summary>
        /// When this is true, the logger will no longer display any messages.
        /// This is useful when we are processing a lot of operations and don't care about normal messages.
        /// </summary>
        void EnableAllTraces (bool value);
        /// <summary>
        /// Returns true of the logger is enabled to trace all or the specified message level.
        /// </summary>
        bool IsTraceEnabled (DeadCodeLogger.TraceLevel traceLevel);
        /// <summary>
        /// The logger name, useful for debugging.
        /// </summary>
        string LoggerName { get; }
        /// <summary>
        /// Toggle a specific trace level.
        /// </summary>
        void ToggleTrace (DeadCodeLogger.TraceLevel traceLevel);
        /// <summary>
        /// Traces static message with Debug severity.
        /// </summary>
        void Trace (DeadCodeLogger.TraceLevel traceLevel, string message);
        /// <summary>
        /// Traces messages with Debug severity.
        /// </summary>
        void Trace (DeadCodeLogger.TraceLevel traceLevel, String format, params object[] arguments);
        /// <summary>
        /// Traces exceptions and message with Debug severity.
        /// </summary>
        void Trace(DeadCodeLogger.TraceLevel traceLevel, Exception x, String format, params object[] arguments);
        /// <summary>
        /// Traces messages when the trace level is set and the assertion fails.
        /// </summary>
        void TraceAssert (DeadCodeLogger.TraceLevel traceLevel, String format, params object[] arguments);
        /// <summary>
        /// Traces exceptions and a message when the trace level is set and the assertion fails.
        /// </summary>
        void TraceAssert (DeadCodeLogger.TraceLevel traceLevel, Exception x, String format, params object[] arguments);
        /// <summary>
        /// Traces messages with Error severity.
        /// </summary>
        void TraceError (String format, params object[] arguments);
        /// <summary>
        /// Traces messages with Debug severity.
        /// </summary>
        void TraceForce (String format, params object[] arguments);
        /// <summary>
        /// Traces messages with Information severity.
        /// </summary>
        void TraceInformation(String format, params object[] arguments);

        /// <summary>
        /// Performance counterpart of TraceInformation and TraceWarning; it takes a format string
        /// and its arguments but no TraceLevel.
        /// </summary>
        void TracePerformance(String format, params object[] arguments);
        /// <summary>
        /// Traces messages with Warning severity.
        /// </summary>
        void TraceWarning(String format, params object[] arguments);
        /// <summary>
        /// Outputs debug message without invoking any callers.
        /// </summary>
        void Write (String format, params object[] arguments);
        /// <summary>
        /// Outputs debug message without invoking any callers.
        /// </summary>
        void Write (String message);
        /// <summary>
        /// Outputs line with carriage return and line feed with an OutputEvent.
        /// </summary>
        void WriteLine (string message);
        /// <summary>
        /// Traces messages with Debug severity.
        /// </summary>
        void WriteLine(string format, params object[] arguments);

        /// <summary>
        /// Add an object that has debug methods. The available debug methods will be invoaked with reflection when the logger receives the debug event.
        /// </summary>
        void AddObject(object @object);
        /// <summary>
        /// Remove an object that has debug methods. It is important that the caller remove added object otherwiswe a memory leak will happen.
        /// </summary>
        bool RemoveObject(object @object);
        /// <summary>
        /// Invokes a method on this object as if the media server administrator did it using MS Manager.
        /// </summary>
        String InvokeMethod (Boolean allowSecureMethodInvokation, String methodName, String parameterString);

        /// <summary>
        /// Methods reachable through InvokeMethod, exposed as reflection MethodInfo values so
        /// callers can inspect their names and parameters before building a parameter string.
        /// </summary>
        IEnumerable<MethodInfo> InvokableMethods { get; }

        /// <summary>
        /// Handlers receive only the message text, because LoggerEventHandler takes a single
        /// String.
        /// </summary>
        event LoggerEventHandler TraceReceived;
    }
}
