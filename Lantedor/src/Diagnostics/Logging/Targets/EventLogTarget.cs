using System.Text;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Targets.Core;

namespace Lantedor.Diagnostics.Logging.Targets
{
    /// <summary>
    ///     Sends a copy of all logs received from the logger to the windows event viewer.
    /// </summary>
    /// <remarks>
    ///     - Since this is an append only logger it could fill up the event viewer logs.  It is advised not to
    ///     to log with a log level too low.
    ///     - The event service name can be changed with the
    ///     EventViewerLoggerName initialization parameter.
    /// </remarks>
    public class EventLogTarget : LogTarget
    {
        public static ILogger Logger { get; private set; }

        static EventLogTarget()
        {
            Logger = GlobalLogManager.GetClassLogger(typeof(EventLogTarget));
        }


        protected override void OnInitialize()
        {
            if (Settings.Exists("EventViewerLoggerName"))
                EventLogService.LogServiceName = Settings["EventViewerLoggerName"];

            SubscribeLogger(LogSeverity.All, Logger.FullName);
        }

        protected override void OnLogReceived(LogEntry logEntry)
        {
            string message = ExtractLogMessage(logEntry);

            switch (logEntry.LogSeverity)
            {
                case LogSeverity.Debug:
                case LogSeverity.Performance:
                case LogSeverity.Information:
                    EventLogService.WriteInformationEntry(message);
                    break;

                case LogSeverity.Warning:
                    EventLogService.WriteWarningEntry(message);
                    break;

                case LogSeverity.Error:
                case LogSeverity.Fatal:
                    EventLogService.WriteErrorEntry(message);
                    break;
            }
        }

        private static string ExtractLogMessage(LogEntry logEntry)
        {
            var message = new StringBuilder();
            message.AppendLine(logEntry.Message);

            if (logEntry.DetailedMessage != string.Empty)
            {
                message.AppendLine();
                message.AppendLine("-------- Detailed Message ---------");
                message.AppendLine(logEntry.DetailedMessage);
            }

            if (logEntry.Exception != null)
            {
                message.AppendLine();
                message.AppendLine("-------- Exception ----------------");
                message.AppendLine(logEntry.Exception.ToString());
            }

            message.AppendLine();
            message.AppendLine("---------- Additional info ------------");
            message.Append("Logger name: ");
            message.AppendLine(logEntry.LoggerFullName);
            message.Append("AppDomain: ");
            message.AppendLine(logEntry.AppDomainName);

            message.Append("Thread: ");
            message.AppendFormat("{0} ({1})", logEntry.ThreadName, logEntry.ThreadId);
            message.AppendLine();
            if (!string.IsNullOrEmpty(logEntry.Context))
            {
                message.Append("Context: ");
                message.AppendLine(logEntry.Context);
            }

            return message.ToString();
        }
    }
}
