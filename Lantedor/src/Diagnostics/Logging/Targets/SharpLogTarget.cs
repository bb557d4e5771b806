/*
 * Sends every log entry to a log client under the fixed source name "H264-LantedorLight". The
 * client is created on initialization, and until then entries are dropped. The source is
 * registered once, the first time an entry arrives. The entry's severity then picks one client
 * method, tested in a fixed order, with debug as the fallback.
 */
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Targets.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Lantedor.LicensePlateManagement.Logger;
using LogEntry = Lantedor.Diagnostics.Logging.Core.LogEntry;

namespace Lantedor.Diagnostics.Logging.Targets
{
    public sealed class SharpLogTarget : LogTarget
    {
        private ILogClient m_logWriter = null;
        private HashSet<string> m_registeredLoggers = new HashSet<string>();

        public SharpLogTarget() { }

        protected override void OnDispose()
        {
            base.OnDispose();
        }

        protected override void OnInitialize()
        {
            // Only from here on does OnLogReceived forward anything, since it returns while
            // m_logWriter is null.
            m_logWriter = new LogClient();
        }

        protected override void OnLogReceived(LogEntry logEntry)
        {
            if (m_logWriter == null)
                return;

            // The set makes sure the source is registered only on the first entry this target
            // receives.
            if (!m_registeredLoggers.Contains("H264-LantedorLight"))
            {
                m_registeredLoggers.Add("H264-LantedorLight");
                m_logWriter.RegisterSourceIfNecessary("H264-LantedorLight", false);
            }

            // Thread name if there is one, otherwise the thread id in invariant culture, e.g.
            // "[12]".
            var threadInfo = string.Format("[{0}]",
                                            string.IsNullOrEmpty(logEntry.ThreadName)
                                            ? logEntry.ThreadId.ToString(CultureInfo.InvariantCulture)
                                            : logEntry.ThreadName);

            var details = logEntry.DetailedMessage;
            // The detailed message is handed to the client wrapped in an Exception; entries
            // without details pass null.
            var ex = !string.IsNullOrEmpty(details) ? new Exception(details) : null;

            var msg =  threadInfo + " " + logEntry.LoggerName + " " + logEntry.Message;

            // Because severity is tested as flags and each branch returns, an entry with several
            // severity bits goes to the first match, in the order Performance, Debug, Information,
            // Warning, Error, Fatal.
            if (IsFlagSet(logEntry, LogSeverity.Performance))
            {
                m_logWriter.LogPerformance("H264-LantedorLight", msg);
                return;
            }
            if (IsFlagSet(logEntry, LogSeverity.Debug))
            {
                m_logWriter.LogDebug("H264-LantedorLight", msg, ex);
                return;
            }
            if (IsFlagSet(logEntry, LogSeverity.Information))
            {
                // The Information call takes no exception argument, so details are appended to the
                // message text on a new line.
                if (!string.IsNullOrEmpty(details))
                {
                    msg += "\r\n" + details;
                }

                m_logWriter.LogInformation("H264-LantedorLight", msg);
                return;
            }
            if (IsFlagSet(logEntry, LogSeverity.Warning))
            {
                // Warnings are sent without the thread prefix, as logger name and message only.
                m_logWriter.LogWarning("H264-LantedorLight", logEntry.LoggerName + " " + logEntry.Message, ex);
                return;
            }
            if (IsFlagSet(logEntry, LogSeverity.Error))
            {
                m_logWriter.LogError("H264-LantedorLight", msg, ex);
                return;
            }
            if (IsFlagSet(logEntry, LogSeverity.Fatal))
            {
                // Fatal entries go through LogError, like Error.
                m_logWriter.LogError("H264-LantedorLight", msg, ex);
                return;
            }

            m_logWriter.LogDebug("H264-LantedorLight", msg, ex);
        }

        private bool IsFlagSet(LogEntry value, LogSeverity flag)
        {
            // True only when every bit of flag is set in the entry's severity.
            return (value.LogSeverity & flag) == flag;
        }
    }
}
