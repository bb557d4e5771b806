using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Linq;
using System.Configuration;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Shared.Communication.Services
{
    /// <summary>
    /// Exposes the IApplicationService functions on a service endpoint.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, Name = "ApplicationService",Namespace = "Lantedor.Updater.Shared")]
    public sealed class ApplicationService : IApplicationService, IDisposable
    {
        #region Fields

        /// <summary>
        /// List of hosts known
        /// </summary>
        private readonly IList<Host> m_hosts = new List<Host>();

        /// <summary>
        /// Callback to the client controller
        /// </summary>
        private IApplicationServiceCallback m_applicationCallback;

        /// <summary>
        /// Instance disposal status.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// The service host to instanciate.
        /// </summary>
        private ServiceHost m_serviceHost;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets application devices identifier.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Return true if any known host has an available rollback
        /// </summary>
        public bool IsAnyRollbackAvailable
        {
            get
            {
                return m_hosts.Any(h => h.Applications.Any(a => a.CanRollback));
            }
        }

        /// <summary>
        /// Gets the known mobilesharps.
        /// </summary>
        public IEnumerable<MobileSharpHost> MobileSharps
        {
            get
            {
                return
                    m_hosts.Where(ci => ci.Type == HostType.MobileSharp)
                           .Select(ci => ci as MobileSharpHost)
                           .ToList();
            }
        }

        /// <summary>
        /// Gets the first known patroller host.
        /// </summary>
        public PatrollerHost PatrollerHost
        {
            get
            {
                return
                    m_hosts.Where(ci => ci.Type == HostType.Patroller)
                           .Select(ci => ci as PatrollerHost)
                           .FirstOrDefault();
            }
        }
        #endregion

        #region Public Event

        /// <summary>
        /// Raised when a host connectivity notification arrives.
        /// </summary>
        public event EventHandler<EventArgs> HostChanged;

        /// <summary>
        /// Raised when a new update available notification arrives.
        /// </summary>
        public event EventHandler<UpdateAvailableEventArgs> NewUpdateAvailable;
        
        /// <summary>
        /// Raised each time a shutdown notification arrives.
        /// </summary>
        public event EventHandler<EventArgs> ShutdownReceived;

        /// <summary>
        /// Raises when controls receives a result update.
        /// </summary>
        public event EventHandler<ResultsEventArgs> UpdateCompleted;
       
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationService" /> class.
        /// </summary>
        /// <param name="applicationId">application unique identifier</param>
        public ApplicationService(Guid applicationId)
        {
            Id = applicationId;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            if (!disposing)
            {
                return;
            }

            StopServer();
        }

        #endregion
        
        #region Private Methods

        private void OnServiceHostFaulted(object sender, EventArgs e)
        {
            m_serviceHost.Faulted -= OnServiceHostFaulted;
            m_serviceHost.Abort();
        }

        #endregion

        #region Public Methods (IApplicationService)

        /// <summary>
        /// Ask to install specific updates.
        /// </summary>
        /// <param name="contextId">The client device identifier.</param>
        /// <param name="hosts">The host to be updated.</param>
        public void ApplyUpdate(Guid contextId, IEnumerable<Host> hosts)
        {
            CheckForDisposedInstance();

            m_applicationCallback.ApplyUpdate(contextId, hosts);
        }

        /// <summary>
        /// Notifies the host connectivity.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="connected">if set to <c>true</c> [connected].</param>
        public void NotifyHostConnectivity(Host host, bool connected)
        {
            CheckForDisposedInstance();

            SetApplicationCallback();

            if (host == null)
            {
                return;
            }

            foreach (Host h in host.AllHosts)
            {
                if (m_hosts.Contains(h))
                {
                    m_hosts.Remove(h);
                }

                if (connected)
                {
                    m_hosts.Add(h);
                }
            }

            RaiseHostChanged();
        }

        /// <summary>
        /// Notifies the client of the presence of new updates.
        /// </summary>
        /// <param name="update">The update available.</param>
        public void NotifyUpdateAvailability(Update update)
        {
            CheckForDisposedInstance();

            SetApplicationCallback();

            RaiseNewUpdateAvailable(update);
        }

        /// <summary>
        /// Notifies the result of an update.
        /// </summary>
        /// <param name="targetContexts">The target contexts to update.</param>
        public void NotifyUpdateResult(IEnumerable<TargetContext> targetContexts)
        {
            CheckForDisposedInstance();

            SetApplicationCallback();

            ThreadPool.QueueUserWorkItem((context) => RaiseUpdateCompleted(targetContexts));
        }
        /// <summary>
        /// Ask to roll back the update of the specific hosts.
        /// </summary>
        /// <param name="hosts">The hosts to roll back.</param>
        /// <param name="applicationType">The application type of the host.</param>
        public void RollbackUpdate(IEnumerable<Host> hosts, ApplicationType applicationType)
        {
            CheckForDisposedInstance();

            m_applicationCallback.RollbackUpdate(hosts, applicationType);
        }


        /// <summary>
        /// Ask to all subscribed host to shutdown.
        /// </summary>
        public void Shutdown()
        {
            CheckForDisposedInstance();

            ThreadPool.QueueUserWorkItem((context) => RaiseShutdownReceived());
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts a server that listens requests.
        /// </summary>
        /// <exception cref="AddressAlreadyInUseException">The server address is already used.</exception>
        public void StartServer()
        {
            CheckForDisposedInstance();
            try
            {
                System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                m_serviceHost = ApplicationServiceHostBuilder.BuildHost(this,configuration);
                m_serviceHost.Faulted += OnServiceHostFaulted;
                m_serviceHost.Open();
            }
            catch (Exception)
            {
                if (m_serviceHost != null)
                {
                    m_serviceHost.Abort();
                    m_serviceHost = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void StopServer()
        {
            if (m_serviceHost == null)
            {
                return;
            }

            try
            {
                m_serviceHost.Faulted -= OnServiceHostFaulted;
                m_serviceHost.Abort();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.AppSimulator, e);
            }

            m_serviceHost = null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks for disposed instanced and throws an exception.
        /// </summary>
        private void CheckForDisposedInstance()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("The ApplicationService instance has been disposed.");
            }
        }
        
        /// <summary>
        /// Raises the <see cref="HostChanged"/> event.
        /// </summary>
        private void RaiseHostChanged()
        {
            if (HostChanged != null)
            {
                HostChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises the <see cref="NewUpdateAvailable"/> event.
        /// </summary>
        /// <param name="update">The update.</param>
        private void RaiseNewUpdateAvailable(Update update)
        {
            if (NewUpdateAvailable != null)
            {
                NewUpdateAvailable(this, new UpdateAvailableEventArgs(update));
            }
        }

        /// <summary>
        /// Raises the shutdown received event.
        /// </summary>
        private void RaiseShutdownReceived()
        {
            if (ShutdownReceived != null)
            {
                ShutdownReceived(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises the update completed event.
        /// </summary>
        /// <param name="clientContexts">The client contexts.</param>
        private void RaiseUpdateCompleted(IEnumerable<TargetContext> clientContexts)
        {
            if (UpdateCompleted != null)
            {
                UpdateCompleted(this, new ResultsEventArgs(clientContexts));
            }
        }

        /// <summary>
        /// Sets the application callback.
        /// </summary>
        private void SetApplicationCallback()
        {
            m_applicationCallback = OperationContext.Current.GetCallbackChannel<IApplicationServiceCallback>();
        }

        #endregion

    }
}
