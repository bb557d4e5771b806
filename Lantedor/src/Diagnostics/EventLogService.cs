using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Manager for interfacing Windows Event Log
    /// </summary>
    public static class EventLogService
    {
        #region Constants

        private const long MaxSizeLowLimit = 1024;

        #endregion

        #region Static fields

        private static EventLog m_eventLog;
        private static string m_source;
        private static bool m_initialized;

        #endregion

        #region Static constructor

        static EventLogService()
        {
            LogServiceName = "Lantedor";
        }

        #endregion

        #region Static properties

        /// <summary>
        /// Gets or sets the name of the log service name.
        /// </summary>
        /// <value>The name of the log service.</value>
        public static string LogServiceName
        { get; set; }

        #endregion

        #region Static methods

        /// <summary>
        /// Writes the error.
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The message</returns>
        public static string WriteErrorEntry(string message)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, EventLogEntryType.Error);
            return message;
        }

        /// <summary>
        /// Writes the specified message entry.
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="args">The args</param>
        /// <returns>The message</returns>
        public static string WriteErrorEntryFormat(string message, params object[] args)
        {
            Guard.ArgumentNotNull(message, "message");

            var localMessage = string.Format(CultureInfo.InvariantCulture, message, args);
            WriteEntryInternal(localMessage, EventLogEntryType.Error);
            return localMessage;
        }

        /// <summary>
        /// Writes the failure audit.
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The message</returns>
        public static string WriteFailureAuditEntry(string message)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, EventLogEntryType.FailureAudit);
            return message;
        }

        /// <summary>
        /// Writes the specified message entry.
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="args">The args</param>
        /// <returns>The message</returns>
        public static string WriteFailureAuditEntryFormat(string message, params object[] args)
        {
            Guard.ArgumentNotNull(message, "message");

            var localMessage = string.Format(CultureInfo.InvariantCulture, message, args);
            WriteEntryInternal(localMessage, EventLogEntryType.FailureAudit);
            return localMessage;
        }

        /// <summary>
        /// Writes the information.
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The message</returns>
        public static string WriteInformationEntry(string message)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, EventLogEntryType.Information);
            return message;
        }

        /// <summary>
        /// Writes the specified message entry.
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="args">The args</param>
        /// <returns>The message</returns>
        public static string WriteInformationEntryFormat(string message, params object[] args)
        {
            Guard.ArgumentNotNull(message, "message");

            var localMessage = string.Format(CultureInfo.InvariantCulture, message, args);
            WriteEntryInternal(localMessage, EventLogEntryType.Information);
            return localMessage;
        }

        /// <summary>
        /// Writes the success audit.
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The message</returns>
        public static string WriteSuccessAuditEntry(string message)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, EventLogEntryType.SuccessAudit);
            return message;
        }

        /// <summary>
        /// Writes the specified message entry.
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="args">The args</param>
        /// <returns>The message</returns>
        public static string WriteSuccessAuditEntryFormat(string message, params object[] args)
        {
            Guard.ArgumentNotNull(message, "message");

            var localMessage = string.Format(CultureInfo.InvariantCulture, message, args);
            WriteEntryInternal(localMessage, EventLogEntryType.SuccessAudit);

            return localMessage;
        }

        /// <summary>
        /// Writes the warning.
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>The message</returns>
        public static string WriteWarningEntry(string message)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, EventLogEntryType.Warning);
            return message;
        }

        /// <summary>
        /// Writes the specified message entry.
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="args">The args</param>
        /// <returns>The message</returns>
        public static string WriteWarningEntryFormat(string message, params object[] args)
        {
            Guard.ArgumentNotNull(message, "message");
            var formattedMessage = string.Format(CultureInfo.InvariantCulture, message, args);
            WriteEntryInternal(formattedMessage, EventLogEntryType.Warning);

            return formattedMessage;
        }

        /// <summary>
        /// Write an exception error entry in the event log.
        /// </summary>
        /// <param name="ex">The exception</param>
        /// <returns>The exception</returns>
        public static Exception WriteExceptionErrorEntry(Exception ex)
        {
            Guard.ArgumentNotNull(ex, "ex");

            WriteEntryInternal(ex.ToString(), EventLogEntryType.Error);
            return ex;
        }

        /// <summary>
        /// Write an exception warning entry in the event log.
        /// </summary>
        /// <param name="ex">The exception</param>
        /// <returns>The exception</returns>
        public static Exception WriteExceptionWarningEntry(Exception ex)
        {
            Guard.ArgumentNotNull(ex, "ex");

            WriteEntryInternal(ex.ToString(), EventLogEntryType.Warning);
            return ex;
        }

        /// <summary>
        /// Write an exception information entry in the event log.
        /// </summary>
        /// <param name="ex">The exception</param>
        /// <returns>The exception</returns>
        public static Exception WriteExceptionInformationEntry(Exception ex)
        {
            Guard.ArgumentNotNull(ex, "ex");

            WriteEntryInternal(ex.ToString(), EventLogEntryType.Information);

            return ex;
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="entryType">Type of the entry.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="category">The category.</param>
        /// <returns>message</returns>
        public static string WriteEntry(string message, EventLogEntryType entryType, int eventId, short category)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, entryType, eventId, category);

            return message;
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="entryType">Type of the entry.</param>
        /// <returns>message</returns>
        public static string WriteEntry(string message, EventLogEntryType entryType)
        {
            Guard.ArgumentNotNull(message, "message");

            WriteEntryInternal(message, entryType);

            return message;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void Initialize()
        {
            if (!m_initialized)
            {
                try
                {
                    if (Process.GetCurrentProcess().MainModule != null)
                    {
                        m_source = Process.GetCurrentProcess().MainModule.ModuleName;
                    }
                    else
                    {
                        m_source = Process.GetCurrentProcess().ProcessName;
                    }

                    if (EventLog.SourceExists(m_source))
                    {
                        string oldLog = EventLog.LogNameFromSourceName(m_source, ".");
                        if (oldLog != LogServiceName)
                        {
                            EventLog.DeleteEventSource(m_source);
                        }
                    }
                    if (!EventLog.SourceExists(m_source))
                    {
                        EventLog.CreateEventSource(m_source, LogServiceName);
                    }

                    if (m_eventLog == null)
                    {
                        m_eventLog = new EventLog(LogServiceName);
                        m_eventLog.Source = m_source;
                        var eventLogSettings = Configuration.GlobalConfigurationManager.GetConfigurationSection<EventLogSettings>(@"GeneralSettings");
                        long maxSize = Convert.ToInt64(Math.Round(eventLogSettings.MaximumSize / 64.0) * 64);
                        if (maxSize < MaxSizeLowLimit)
                        {
                            maxSize = MaxSizeLowLimit;
                        }
                        m_eventLog.MaximumKilobytes = maxSize;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error creating the event log service ({ex})");
                }

                m_initialized = true;
            }
        }

        private static void WriteEntryInternal(string message, EventLogEntryType entryType)
        {
            WriteEntryInternal(message, entryType, 0, 0);
        }

        private static void WriteEntryInternal(string message, EventLogEntryType entryType, int eventId, short category)
        {
            Initialize();

            if (m_eventLog == null)
            {
                return;
            }

            try
            {
                m_eventLog.WriteEntry(message, entryType, eventId, category);
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        #endregion
    }
}
