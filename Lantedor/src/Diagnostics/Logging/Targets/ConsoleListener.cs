/*
 * Writes log entries delivered by an internal LogListener to the console, one entry at a time
 * under a lock so that lines and colors from concurrent entries do not interleave. The constructor
 * wires the listener's LogReceived event to OnLogReceived. Callers then pick which loggers and
 * severities reach it through the Subscribe and Unsubscribe overloads, which all forward a logger
 * full name to the listener. Each entry prints a header line from LogFormat, then optional
 * indented blocks for the detailed message, the exception and the JSON payload, all in the
 * severity's color.
 */
using System;
using System.IO;
using System.Text;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Diagnostics.Logging.Targets
{
    /// <summary>
    ///     Listener for writing log entries to console
    /// </summary>
    public class ConsoleListener : Disposable
    {
        #region Fields

        /// <summary>
        /// Source of entries, and also the lock object that keeps console output from different
        /// entries apart in OnLogReceived.
        /// </summary>
        private readonly LogListener m_listener;
        /// <summary>
        /// Composite format for the header line. OnLogReceived passes nine arguments, so a custom
        /// format may refer to indices 0 to 8: timestamp, severity, logger name, indented message,
        /// full name, context, thread id, thread name and app domain name.
        /// </summary>
        private string m_logFormat;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Indicate if console coloring is disabled
        /// </summary>
        public bool DisableColor { get; set; }

        /// <summary>
        ///     Gets or sets the LogFormat
        /// </summary>
        public string LogFormat
        {
            set {  m_logFormat = value;}
        }

        /// <summary>
        ///     Indent unit used to manage indentation level in log.
        /// </summary>
        public string IndentationUnit { get; set; }

        #endregion Properties

        /// <summary>
        ///     Constructor
        /// </summary>
        public ConsoleListener()
        {
            m_listener = new LogListener();
            m_listener.LogReceived += OnLogReceived;

            // The default header uses only indices 0 to 3, e.g. 14:03:07.125, then the severity
            // padded to 11 characters, the logger name padded to 12, a bar and the message.
            m_logFormat = "{0:HH\\:mm\\:ss.fff} {1,-11} {2,-12} | {3}";
            // Two spaces per level, so an entry with Indentation 3 gets six leading spaces.
            IndentationUnit = "  ";
        }

        #region Methods

        private void OnLogReceived(object sender, LogReceivedEventArgs e)
        {
            // Formatting is done here instead of the Format method of LogEntry in case
            // one of the property is invalid (usually context) we don't mess up the 
            // whole message.
            LogEntry logEntry = e.LogEntry;

            // ForegroundColor applies to the whole process, so the color change, all writes and
            // the restore stay inside one locked block.
            lock (m_listener)
            {
                ConsoleColor originalColor = ConsoleColor.Gray;

                if (!DisableColor)
                {
                    // The previous color is remembered so it can be restored after the entry, even
                    // when writing failed, because the restore sits after the catch.
                    originalColor = Console.ForegroundColor;
                    Console.ForegroundColor = GetSeverityColor(logEntry.LogSeverity);
                }

                try
                {
                    string formattedPayload = null;

                    // The payload is formatted once and reused for the message, the detailed
                    // message and the Payload block.
                    if (logEntry.Payload != null)
                    {
                        formattedPayload = logEntry.GetFormattedJsonPayload();
                    }

                    string format = PayloadFormatter.FormatMessage(logEntry.Message, formattedPayload);

                    Console.WriteLine(m_logFormat,
                        logEntry.Timestamp,
                        logEntry.LogSeverity,
                        logEntry.LoggerName,
                        Indent(format, logEntry.Indentation),
                        logEntry.LoggerFullName,
                        logEntry.Context,
                        logEntry.ThreadId,
                        logEntry.ThreadName,
                        logEntry.AppDomainName);

                    // The detail block prints only when the entry has a detailed format. The text
                    // printed is DetailedMessage combined with the payload, with every line
                    // indented one level.
                    if (!string.IsNullOrEmpty(logEntry.DetailedFormat))
                    {
                        string detailedFormat = PayloadFormatter.FormatMessage(logEntry.DetailedMessage, formattedPayload);
                        Console.WriteLine(IndentMultiline(detailedFormat, 1));
                    }

                    if (logEntry.Exception != null)
                    {
                        Console.WriteLine(Indent("Exception:", 1));
                        // Exception.ToString spans several lines, such as the message and the
                        // stack trace, so each line is indented separately.
                        Console.WriteLine(IndentMultiline(logEntry.Exception.ToString(), 1));
                    }

                    if (logEntry.Payload != null)
                    {
                        Console.WriteLine(Indent("Payload:", 1));
                        Console.WriteLine(IndentMultiline(formattedPayload, 1));
                    }
                }
                catch (Exception ex)
                {
                    // A failure while formatting or writing prints a notice and the exception
                    // instead of throwing back into the listener. Any lines already written for
                    // this entry stay on the console.
                    Console.WriteLine("Unable to write log entry...");
                    Console.WriteLine(ex);
                }

                if (!DisableColor)
                {
                    Console.ForegroundColor = originalColor;
                }
            }
        }

        /// <summary>
        /// Prefixes the text with IndentationUnit repeated indentation times. Level zero or an
        /// empty unit returns the text unchanged. The builder is sized up front, e.g. 10 characters
        /// at level 2 with a two-space unit gives a capacity of 14.
        /// </summary>
        private string Indent(string text, int indentation)
        {
            if (indentation == 0 || string.IsNullOrEmpty(IndentationUnit))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length + indentation * IndentationUnit.Length);
            for (int i = 0; i < indentation; i++)
            {
                sb.Append(IndentationUnit);
            }

            sb.Append(text);
            return sb.ToString();
        }

        /// <summary>
        /// Splits the text on line breaks with StringReader and indents every line, ending each
        /// with a newline. Level zero returns the text as is.
        /// </summary>
        private string IndentMultiline(string text, int indentation)
        {
            if (indentation == 0)
            {
                return text;
            }

            var output = new StringBuilder();
            var reader = new StringReader(text);
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                output.AppendLine(Indent(line, indentation));
            }

            return output.ToString();
        }

        /// <summary>
        /// Maps severity to a color. Any value not listed falls back to Gray.
        /// </summary>
        private static ConsoleColor GetSeverityColor(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Debug: return ConsoleColor.Cyan;
                case LogSeverity.Performance: return ConsoleColor.Green;
                case LogSeverity.Information: return ConsoleColor.White;
                case LogSeverity.Warning: return ConsoleColor.Yellow;
                case LogSeverity.Error: return ConsoleColor.Red;
                case LogSeverity.Fatal: return ConsoleColor.Magenta;
                default: return ConsoleColor.Gray;
            }
        }

        /// <summary>
        ///     Subscribe to the log listener. LogReceived event will be raised.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="classLoggerType">Type for which messages will be raised.</param>
        public void SubscribeLogger(LogSeverity severity, Type classLoggerType)
        {
            // Subscribes by the type's FullName, so it matches the logger whose full name equals
            // that type name.
            m_listener.SubscribeLogger(severity, classLoggerType.FullName);
        }

        /// <summary>
        ///     Subscribe to the log listener. LogReceived event will be raised.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="logger">Logger for which messages will be raised.</param>
        public void SubscribeLogger(LogSeverity severity, ILogger logger)
        {
            m_listener.SubscribeLogger(severity, logger.FullName);
        }

        /// <summary>
        ///     Subscribe to the log listener. LogReceived event will be raised.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="loggerName">Fullname of the logger for which messages will be raised.</param>
        public void SubscribeLogger(LogSeverity severity, string loggerName)
        {
            m_listener.SubscribeLogger(severity, loggerName);
        }

        /// <summary>
        ///     Unsubscribe to the log listener. LogReceived from a particular type will stop.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="classLoggerType">Type to unsubscribe.</param>
        public void UnsubscribeLogger(LogSeverity severity, Type classLoggerType)
        {
            m_listener.UnsubscribeLogger(severity, classLoggerType.FullName);
        }

        /// <summary>
        ///     Unsubscribe to the log listener. LogReceived from a particular logger will stop.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="logger">Logger to unsubscribe.</param>
        public void UnsubscribeLogger(LogSeverity severity, ILogger logger)
        {
            m_listener.UnsubscribeLogger(severity, logger.FullName);
        }

        /// <summary>
        ///     Unsubscribe to the log listener. LogReceived from a particular logger will stop.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="loggerName">Fullname of the logger to unsubscribe.</param>
        public void UnsubscribeLogger(LogSeverity severity, string loggerName)
        {
            m_listener.UnsubscribeLogger(severity, loggerName);
        }

        /// <inheritdoc />
        protected override void OnDispose()
        {
            // The listener is released before the base disposal runs.
            m_listener.Dispose();

            base.OnDispose();
        }

        #endregion Methods
    }
}
