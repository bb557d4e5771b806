/*
 * Watches one directory for files with the configuration extension and raises ConfigurationChanged
 * once per changed file, after changes have stopped for a second. Watcher events for changed,
 * created or renamed files add the name to a shared pending list under a lock and restart a
 * one-shot timer. A burst of events on the same file therefore collapses into one notification.
 * The timer callback takes and clears the list, then reports each name without its extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Configuration.Core
{
    class ConfigurationWatcher : Disposable
    {
        /// <summary>
        /// Delay in milliseconds, restarted by every new change.
        /// </summary>
        private const int EventRaisingDelay = 1000;
        private ILogger m_logger;
        private FileSystemWatcher m_watcher;
        private Timer m_timer;
        private readonly List<string> m_pendingChanges;

        public event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;


        public ConfigurationWatcher(string path)
        {
            m_logger = GlobalLogManager.CreateInstanceLogger(this);

            m_pendingChanges = new List<string>();
            m_watcher = new FileSystemWatcher();
            m_watcher.Path = path;
            m_watcher.Filter = "*" + ConfigurationManager.ConfigurationExtension;
            m_watcher.Changed += OnWatcher_Changed;
            m_watcher.Created += OnWatcher_Changed;
            m_watcher.Renamed += OnWatcher_Renamed;
            m_watcher.EnableRaisingEvents = true;
            m_timer = new Timer(OnTimer_Callback);
        }


        private void OnWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            AddPendingChange(e.Name);
        }


        private void OnWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            AddPendingChange(e.Name);
        }


        private void AddPendingChange(string fileName)
        {
            lock (m_pendingChanges)
            {
                // Names differing only in case are queued once.
                if (!m_pendingChanges.Exists(s => s.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    m_pendingChanges.Add(fileName);
                }
            }

            try
            {
                // With an infinite period the timer fires once, and each new change pushes that
                // firing back.
                m_timer.Change(EventRaisingDelay, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // The watcher is being disposed; no further events are raised.
            }
        }


        private void OnTimer_Callback(object state)
        {
            List<string> fileNames;

            lock (m_pendingChanges)
            {
                // Copying and clearing under the lock lets handlers run outside it, and changes
                // arriving meanwhile wait for the next firing.
                fileNames = new List<string>(m_pendingChanges);
                m_pendingChanges.Clear();
            }

            EventHandler<ConfigurationChangedEventArgs> handler = ConfigurationChanged;
            if (handler != null)
            {
                foreach (string fileName in fileNames)
                {
                    // Caught per file, so one failing handler does not block the remaining names.
                    try
                    {
                        handler(this, new ConfigurationChangedEventArgs(Path.GetFileNameWithoutExtension(fileName)));
                    }
                    catch (Exception e)
                    {
                        m_logger.TraceWarning(e, "Unexpected exception occured in ConfigurationWatcher.");
                    }
                }
            }
        }


        protected override void OnDispose()
        {
            // Disposing the timer first means a late watcher event hits the
            // ObjectDisposedException caught in AddPendingChange.
            m_timer.Dispose();
            m_watcher.Changed -= OnWatcher_Changed;
            m_watcher.Created -= OnWatcher_Changed;
            m_watcher.Renamed -= OnWatcher_Renamed;
            m_watcher.Dispose();
            m_logger.Dispose();

            base.OnDispose();
        }
    }
}
