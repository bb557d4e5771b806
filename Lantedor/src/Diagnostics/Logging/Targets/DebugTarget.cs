/*
 * Formats each received log entry as one text block and writes it through Trace.WriteLine.
 * OnInitialize reads two optional boolean settings into properties that OnLogReceived checks: one
 * allows output when no debugger is attached, and the other replaces the full exception text with
 * the chain built by GetShortExceptionString. Both flags stay false until OnInitialize sets them.
 */
using System;
using System.Diagnostics;
using System.Text;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Targets.Core;

namespace Lantedor.Diagnostics.Logging.Targets
{
    /// <summary>
    ///     Log target to log to the DebugView application from Microsoft.
    /// </summary>
    /// <remarks>
    ///     Only logs if DebugView is enabled (for example windows does nothing
    ///     if DebugView is disabled)
    /// </remarks>
    public class DebugTarget : LogTarget
    {
        /// <summary>
        /// While this is false, entries are dropped unless a debugger is attached.
        /// </summary>
        public bool TraceWithoutDebugger { get; private set; }

        public bool HideExceptionStack { get; private set; }


        protected override void OnInitialize()
        {
            // bool.Parse accepts only "true" or "false" in any letter case and throws
            // FormatException on any other text, so a bad value throws out of OnInitialize.
            if (Settings.Exists("TraceWithoutDebugger"))
                TraceWithoutDebugger = bool.Parse(Settings["TraceWithoutDebugger"]);

            if (Settings.Exists("HideExceptionStack"))
                HideExceptionStack = bool.Parse(Settings["HideExceptionStack"]);
        }

        /// <summary>
        ///     <see cref="LogTarget.OnLogReceived" />
        /// </summary>
        protected override void OnLogReceived(LogEntry logEntry)
        {
            // DebugView does nothing if there is no debugger so there is no use to
            // log stuff that will not be logged...
            if (!TraceWithoutDebugger && !Debugger.IsAttached)
                return;

            var builder = new StringBuilder();
            // This is local time with four fractional digits after a colon, for example
            // 14:03:07:1234.
            builder.Append(logEntry.Timestamp.ToLocalTime().ToString("HH:mm:ss:ffff"));
            builder.Append(" ");
            builder.Append(logEntry.LoggerName);
            builder.Append(" (");
            builder.Append(logEntry.LogSeverity.ToString());
            builder.Append(")");
            builder.Append(": ");
            builder.Append(logEntry.Message);

            // The header line has no line break of its own, so this AppendLine ends it before the
            // detailed section starts.
            if (logEntry.DetailedMessage != string.Empty)
            {
                builder.AppendLine();
                builder.AppendLine("Detailed Message:");
                builder.AppendLine(logEntry.DetailedMessage);
            }

            if (logEntry.Exception != null)
            {
                builder.AppendLine();
                builder.AppendLine("Exception:");

                string strException;
                // The short form keeps only type names and messages and leaves out stack traces.
                if (HideExceptionStack)
                    strException = GetShortExceptionString(logEntry.Exception);
                else
                    strException = logEntry.Exception.ToString();

                builder.AppendLine(strException);
            }

            // A single Trace call per entry passes the multi-line text to listeners as one write.
            Trace.WriteLine(builder.ToString());
        }


        /// <summary>
        /// Follows only the InnerException chain; for example, an InvalidOperationException "A"
        /// wrapping an IOException "B" gives "(InvalidOperationException) A" and "--&gt;
        /// (IOException) B".
        /// </summary>
        private static string GetShortExceptionString(Exception ex)
        {
            var builder = new StringBuilder();
            builder.AppendLine("(" + ex.GetType().Name + ") " + ex.Message);

            ex = ex.InnerException;
            while (ex != null)
            {
                builder.AppendLine("--> (" + ex.GetType().Name + ") " + ex.Message);
                ex = ex.InnerException;
            }

            return builder.ToString();
        }
    }
}
