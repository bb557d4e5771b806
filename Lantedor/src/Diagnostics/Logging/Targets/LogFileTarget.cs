/*
 * Forwards each received log entry to a LogFileWriter configured from settings. Initialization
 * reads retention, line limit, prefix and folder, then ensures a writer exists. Changing LogFolder
 * builds a new writer before disposing the old one.
 */
using System;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Targets.Core;

namespace Lantedor.Diagnostics.Logging.Targets
{
    public sealed class LogFileTarget : LogTarget
    {
        #region Properties

        public string FilePrefix { get; private set; }

        public int DaysToKeepLogFiles { get; private set; }


        public string LogFolder
        {
            get => m_logFolder;

            set
            {
                if (string.Equals(value, m_logFolder, StringComparison.InvariantCultureIgnoreCase))
                    return;

                m_logFolder = value;

                // CreateWriter overwrites m_logWriter, so the old writer is captured first to be
                // disposed afterwards.
                var previousLogWriter = m_logWriter;
                CreateWriter();
                previousLogWriter?.Dispose();
            }
        }

        private int MaxLines { get; set; }

        #endregion

        #region Overrides

        protected override void OnInitialize()
        {
            // Missing or unparsable values fall back to 14 days and a line limit of -1.
            DaysToKeepLogFiles = int.TryParse(Settings["deleteOlderThanNDays"], out int result) ? result : 14;
            MaxLines = int.TryParse(Settings["logMaxLine"], out result) ? result : -1;

            FilePrefix = string.IsNullOrEmpty(Settings["prefix"]) ? "" : Settings["prefix"];
            LogFolder = string.IsNullOrEmpty(Settings["logFolder"]) ? "" : Settings["logFolder"];

            // An empty folder setting equals the initial empty m_logFolder, so the LogFolder
            // setter returns early and the writer is created here instead.
            if (m_logWriter == null)
                CreateWriter();
        }

        private void CreateWriter()
        {
            // The base name is the prefix, an underscore, then the AppDomain name; an empty prefix
            // with domain "Main" gives "_Main".
            m_logWriter = new LogFileWriter(FilePrefix + "_" + Logger.AppDomainName, DaysToKeepLogFiles, MaxLines, m_logFolder);

            // LogFileWriter can set a proper folder if the provided LogFolder is set to string.Empty.
            if (!string.Equals(m_logWriter.LogFolder, m_logFolder))
                m_logFolder = m_logWriter.LogFolder;
        }

        protected override void OnLogReceived(LogEntry logEntry)
        {
            m_logWriter.WriteLog(logEntry);
        }

        protected override void OnDispose()
        {
            m_logWriter.Dispose();
            base.OnDispose();
        }

        #endregion

        /// <summary>
        ///     Writes logs to a file.
        /// </summary>
        private LogFileWriter m_logWriter;


        private string m_logFolder = string.Empty;
    }
}
