/*
 * A logger of the chain that writes warnings and errors to the Windows event log (source
 * "LantedorUpdater"), where operators look for the updater's failures.
 */
using System;
using System.Diagnostics;

namespace Lantedor.Updater.Shared.Diagnostics
{
    public sealed class EventLogger : LoggerBase
    {
        private const string SourceName = "LantedorUpdater";

        public override void WriteError(Exception exception)
        {
            if (exception != null)
            {
                Write(PrivateWriteError(exception), EventLogEntryType.Error);
            }
            base.WriteError(exception);
        }

        public override void WriteError(string message)
        {
            Write(message, EventLogEntryType.Error);
            base.WriteError(message);
        }

        public override void WriteError(TraceSourceType source, Exception exception)
        {
            if (exception != null)
            {
                Write(source + ": " + PrivateWriteError(exception), EventLogEntryType.Error);
            }
            base.WriteError(source, exception);
        }

        public override void WriteError(TraceSourceType source, string message)
        {
            Write(source + ": " + message, EventLogEntryType.Error);
            base.WriteError(source, message);
        }

        public override void WriteWarning(string message)
        {
            Write(message, EventLogEntryType.Warning);
            base.WriteWarning(message);
        }

        public override void WriteWarning(TraceSourceType source, string message)
        {
            Write(source + ": " + message, EventLogEntryType.Warning);
            base.WriteWarning(source, message);
        }

        private static void Write(string message, EventLogEntryType entryType)
        {
            try
            {
                EventLog.WriteEntry(SourceName, message ?? string.Empty, entryType);
            }
            catch (Exception)
            {
                // The event log may be unavailable (no source, no rights): the other loggers still write.
            }
        }
    }
}
