/*
 * Tracks the connected client application for the updater service and forwards goodbyes, updates
 * and status notifications to a host handler chosen for that application's type. The constructor
 * builds the service application object for a process id and a callback over it, then raises
 * Ready. Greetings create or replace the handler, subscribe to its host changes and raise
 * ApplicationConnected. Until greetings succeed, and after UninitializeLoader or a failed
 * greeting, the handler is null: InjectUpdate then throws, while goodbyes and notifications are
 * skipped. Dispose unhooks the domain-wide exception logger that the constructor attached.
 */
using System;
using System.ServiceModel;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater
{
    internal sealed class HandlerController : IDisposable
    {
        private readonly UpdaterServiceApplication m_updaterServiceApplication;
        private bool m_disposed;
        /// <summary>
        /// Set by ForceUseOfFixedSharpHostHandler and read only in HandleGreetings; nothing in this
        /// class clears it once set.
        /// </summary>
        private bool m_forceFixedSharp;
        private IHostHandler m_hostHandler;
        private IUpdaterCallback m_updaterServiceCallback;

        public string ApplicationBase => m_updaterServiceApplication.InstallationPath;
        public string ApplicationVersion => m_updaterServiceApplication.Version;
        /// <summary>
        /// Null before the first successful greeting and after the handler has been cleared.
        /// </summary>
        public Host CurrentHost => m_hostHandler == null ? null : m_hostHandler.CurrentHost;

        public event EventHandler<EventArgs> ApplicationConnected;
        public event EventHandler<EventArgs> HostUpdated;
        public event EventHandler<EventArgs> Ready;
        public event EventHandler<EventArgs> Unavailable;

        /// <summary>
        /// Passes -1 as the process id to the main constructor.
        /// </summary>
        public HandlerController() : this(-1)
        {
        }

        public HandlerController(int processId)
        {
            // Hooked before the factory call, so an exception from building the service
            // application that is never caught still gets logged.
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;

            m_updaterServiceApplication = UpdaterServiceApplicationFactory.New(processId);
            InitializeLoader();
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // The flag is set before any cleanup, so a second Dispose returns at once and the
            // handler is not disposed twice.
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            // With no finalizer, only the public Dispose calls this, and always with true.
            if (disposing)
            {
                ReleaseHostHandler();

                AppDomain.CurrentDomain.UnhandledException -= OnCurrentDomainUnhandledException;
            }
        }

        private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Instance.WriteError(TraceSourceType.UpdaterService, "An unhandled exception has been received. Service may not be available anymore.");
            // The as cast yields null when the thrown object is not an Exception.
            Logger.Instance.WriteError(TraceSourceType.UpdaterService, e.ExceptionObject as Exception);
        }

        #endregion

        private void OnHostHandlerHostChanged(object sender, EventArgs eventArgs)
        {
            RaiseHostUpdated();
        }

        public void ForceUseOfFixedSharpHostHandler()
        {
            m_forceFixedSharp = true;
        }

        public void HandleGoodbye()
        {
            if (m_hostHandler == null)
            {
                Logger.Instance.WriteWarning(TraceSourceType.UpdaterService, "Unable to handle application's disconnected: Handler is not initialized or has been disposed.");
                return;
            }

            m_hostHandler.HandleGoodbye();
        }

        public void HandleGreetings(Application mainApplication)
        {
            // Uses an empty array so the handler never receives null for the additional
            // applications.
            HandleGreetings(mainApplication, new Application[0]);
        }

        public void HandleGreetings(Application mainApplication, Application[] additionalApplications)
        {
            try
            {
                Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, $"Greetings have been received from {mainApplication.Type} application.");

                // The test on PlateReaderApplication wouldn't be required with the .Net 4 dynamic keyword.
                if (m_forceFixedSharp && mainApplication is PlateReaderApplication)
                {
                    // Converting before InstanciateHostHandler means the factory and the type
                    // check both see the converted application, so the forced flag decides which
                    // handler type is chosen.
                    mainApplication = ((PlateReaderApplication) mainApplication).AsPlateReaderSecurityCenterApplication();
                }

                InstanciateHostHandler(mainApplication, additionalApplications);

            }
            catch (InvalidOperationException e)
            {
                // Only these two exception types reset the handler; any other exception from the
                // factory or the handler escapes to the caller. After the reset, InjectUpdate
                // throws until the next successful greeting.
                ReleaseHostHandler();
                m_hostHandler = null;
                Logger.Instance.WriteError(TraceSourceType.UpdaterService, $"Unable to handle Greetings: {e.Message}");
            }
            catch (CommunicationObjectAbortedException e)
            {
                ReleaseHostHandler();
                m_hostHandler = null;
                Logger.Instance.WriteError(TraceSourceType.UpdaterService, $"Unable to handle Greetings: {e.Message}");
            }
        }

        private void ReleaseHostHandler()
        {
            if (m_hostHandler != null)
            {
                m_hostHandler.CurrentHostChanged -= OnHostHandlerHostChanged;
                m_hostHandler.Dispose();
            }
        }

        public void InitializeLoader()
        {
            m_updaterServiceCallback = new UpdaterCallbackImpl(m_updaterServiceApplication);

            RaiseReady();
        }

        public Result InjectUpdate(Update update)
        {
            if (m_hostHandler == null)
            {
                Logger.Instance.WriteWarning(TraceSourceType.UpdaterService, "Unable to handle application's disconnected: Handler is not initialized or has been disposed.");
                throw new InvalidOperationException("Unable to inject an update in an handler that has not been initialized. Is the application still connected?");
            }

            return m_hostHandler.InjectUpdate(update);
        }

        public void SendNotification(ProviderStatusNotification notification)
        {
            // Notifications sent while no application is connected are dropped without logging.
            if (m_hostHandler != null)
            {
                m_hostHandler.SendNotification(notification);
            }
        }

        public void UninitializeLoader()
        {
            if (m_hostHandler != null)
            {
                // The handler is disposed and cleared before Unavailable is raised, so subscribers
                // already see CurrentHost as null.
                m_hostHandler.Dispose();
                m_hostHandler = null;
            }

            RaiseUnavailable();

            // A handler created by a later greeting receives this null callback unless
            // InitializeLoader runs again first.
            m_updaterServiceCallback = null;
        }

        private void InstanciateHostHandler(Application mainApplication, Application[] additionalApplications)
        {
            if (m_hostHandler == null)
            {
                m_hostHandler = HostHandlerFactory.GetHostHandler(m_updaterServiceApplication, mainApplication, m_updaterServiceCallback);
            }
            else
            {
                // The handler is kept when its SupportedApplication is the application's exact
                // type, or a base type or interface it has; otherwise the handler is unsubscribed,
                // disposed and replaced. For example, a handler supporting a base class stays in
                // place for an application of a derived class.
                if (m_hostHandler.SupportedApplication != mainApplication.GetType() && !m_hostHandler.SupportedApplication.IsInstanceOfType(mainApplication))
                {
                    ReleaseHostHandler();
                    m_hostHandler = HostHandlerFactory.GetHostHandler(m_updaterServiceApplication, mainApplication, m_updaterServiceCallback);
                }
            }
            // Subscribing before HandleGreetings lets host changes made while the greetings are
            // processed reach HostUpdated. ApplicationConnected fires before the handler has
            // processed them.
            m_hostHandler.CurrentHostChanged -= OnHostHandlerHostChanged;
            m_hostHandler.CurrentHostChanged += OnHostHandlerHostChanged;
            RaiseApplicationConnected();
            m_hostHandler.HandleGreetings(mainApplication, additionalApplications);
        }

        #region Events

        private void RaiseApplicationConnected()
        {
            if (ApplicationConnected != null)
            {
                ApplicationConnected(this, new EventArgs());
            }
        }

        private void RaiseHostUpdated()
        {
            if (HostUpdated != null)
            {
                HostUpdated(this, new EventArgs());
            }
        }

        private void RaiseReady()
        {
            if (Ready != null)
            {
                Ready(this, new EventArgs());
            }
        }

        private void RaiseUnavailable()
        {
            if (Unavailable != null)
            {
                Unavailable(this, new EventArgs());
            }
        }

        #endregion
    }
}
