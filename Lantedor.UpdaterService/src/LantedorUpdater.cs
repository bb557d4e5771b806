/*
 * Wraps UpdaterService as a Windows service that can also run from a console. OnStart and Start
 * both queue AsyncStart on the thread pool, so the caller returns before the updater service has
 * started. WaitForExit blocks until OnStop has stopped that service and signalled the exit event.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater
{
    public class LantedorUpdater : ServiceBase
    {
        private const String SourceName = "Lantedor Updater";
        /// <summary>
        /// Auto-reset, so one Set releases only one caller of WaitForExit.
        /// </summary>
        private readonly AutoResetEvent m_exitApplicationEvent = new AutoResetEvent(false);
        private IContainer components;
        private UpdaterService m_updaterService;
        private bool m_stopRequested;

        public LantedorUpdater()
        {
            InitializeComponent();
            InitializeEventLog();
            // In case of unhandled exception, write it to a logfile.
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        }

        /// <summary>
        /// Logs any unhandled exception in the process, including those thrown during the
        /// thread-pool start.
        /// </summary>
        private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Instance.WriteError((Exception) e.ExceptionObject);
        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            try
            {
                lock (m_exitApplicationEvent)
                {
                    m_stopRequested = true;
                    if (m_updaterService != null)
                    {
                        m_updaterService.Stop();
                    }
                }
                m_exitApplicationEvent.Set();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        public void Start()
        {
            lock (m_exitApplicationEvent) { m_stopRequested = false; }
            ThreadPool.QueueUserWorkItem(AsyncStart);
        }

        public void WaitForExit()
        {
            m_exitApplicationEvent.WaitOne();
        }

        private static void InitializeEventLog()
        {
            // Creating an event source needs administrative rights, so it is done only when the
            // source is missing.
            if (EventLog.SourceExists(SourceName))
            {
                return;
            }

            EventLog.CreateEventSource(SourceName, "Application");
        }

        private void AsyncStart(object state)
        {
            // Created lazily on the first start and reused if another start is queued.
            lock (m_exitApplicationEvent)
            {
                if (m_stopRequested)
                {
                    return;
                }
                if (m_updaterService == null)
                {
                    m_updaterService = new UpdaterService();
                }
                m_updaterService.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                if (m_updaterService != null)
                {
                    m_updaterService.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "LantedorUpdater";
        }
    }
}
