/*
 * Hosts a loopback server transceiver for updater messages and relays traffic between it and a
 * HandlerController built from the given process id. Incoming GreetingsMessage instances are
 * passed on to the controller's greetings handling, and a client disconnect triggers its goodbye
 * handling. Transceiver connects and disconnects surface as ApplicationConnected and
 * ApplicationDisconnected. The controller's ApplicationConnected and HostUpdated surface as
 * HostConnected and HostUpdated. Start and Stop switch hosting on and off under one lock, and
 * Dispose unhooks the controller events, stops hosting and then disposes the controller.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;
using Lantedor.Updater.Shared.Runtime;
using Logger=Lantedor.Updater.Shared.Diagnostics.Logger;

namespace Lantedor.Updater
{
    public sealed class UpdaterService : IDisposable
    {
        #region Fields

        private readonly HandlerController m_handlerController;
        private readonly IServerTransceiver<IUpdaterMessage> m_serverTransceiver;
        private bool m_disposed;

        #endregion

        #region Properties

        /// <summary>
        /// Read through to the handler controller on every access; nothing is cached here.
        /// </summary>
        public Host CurrentHost                                        
        {                                                               
            get                                                         
            {
                if (m_handlerController == null)                            
                {                                                           
                    return null;
                }                                                           
                return m_handlerController.CurrentHost;                     
            }                                                           
        }

        /// <summary>
        /// Gives an empty string rather than null when there is no controller, so callers can
        /// format it directly.
        /// </summary>
        public string Version                                            
        {
            get
            {
                if (m_handlerController == null)
                {
                    return string.Empty;
                }
                return m_handlerController.ApplicationVersion;
            }
        }

        #endregion

        #region Events

        public event EventHandler<EventArgs> ApplicationConnected;
        public event EventHandler<EventArgs> ApplicationDisconnected;
        public event EventHandler<EventArgs> HostConnected;
        public event EventHandler<EventArgs> HostUpdated;

        #endregion

        #region Constructors

        /// <summary>
        /// Takes the port constant from UpdaterServiceClient and then chains on with process id -1.
        /// </summary>
        public UpdaterService() : this(UpdaterServiceClient.UpdaterServicePort)
        {
            
        }
        
        /// <summary>
        /// Process id -1 is the same value that UpdaterServiceApplicationFactory.New treats as
        /// running as a service.
        /// </summary>
        public UpdaterService(int port) : this(port, -1)
        {                                                                  
        }

        #endregion

        #region Fields

        /// <summary>
        /// Guards m_isHosting so that Start, Stop and Dispose never interleave a connect with a
        /// disconnect.
        /// </summary>
        private readonly object m_isHostingSyncRoot = new object();
        private bool m_isHosting;

        #endregion

        #region Constructors

        /// <summary>
        /// All event handlers are attached here, before anything listens; the transceiver stays
        /// idle until Start calls Connect.
        /// </summary>
        public UpdaterService(int port, int processId)
        {
            m_handlerController = new HandlerController(processId);
            m_handlerController.ApplicationConnected += OnHandlerControllerApplicationConnected;
            m_handlerController.HostUpdated += OnHandlerControllerHostUpdated;

            // Bound to the loopback address, so only processes on this machine can connect.
            m_serverTransceiver = new ServerTransceiver<IUpdaterMessage>(IPAddress.Loopback, (uint) port);
            m_serverTransceiver.MessageReceived += OnServerTransceiverMessageReceived;
            m_serverTransceiver.ClientDisconnected += OnServerTransceiverClientDisconnected;
            m_serverTransceiver.ClientConnected += OnServerTransceiverClientConnected;
        }

        #endregion

        #region Methods

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// m_disposed is set before any cleanup, so a second call returns at once even if an
        /// earlier attempt threw partway through.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (disposing)
            {
                // Unhooking first keeps controller events raised during shutdown from reaching
                // this service's subscribers.
                m_handlerController.ApplicationConnected -= OnHandlerControllerApplicationConnected;
                m_handlerController.HostUpdated -= OnHandlerControllerHostUpdated;
                // StopHosting runs before the controller is disposed because it calls
                // HandleGoodbye on that controller.
                StopHosting();
                m_handlerController.Dispose();
            }
        }

        private void OnHandlerControllerApplicationConnected(object sender, EventArgs e)
        {
            RaiseHostConnected();
        }

        private void OnHandlerControllerHostUpdated(object sender, EventArgs e)
        {
            RaiseHostUpdated();
        }

        private void OnServerTransceiverClientConnected(object sender, ClientConnectedEventArgs e)
        {
            RaiseApplicationConnected();
        }

        private void OnServerTransceiverClientDisconnected(object sender, ClientConnectedEventArgs e)
        {
            // Goodbye handling runs before the event is raised, so subscribers already see the
            // controller's state after goodbye.
            m_handlerController.HandleGoodbye();
            RaiseApplicationDisconnected();
        }

        private void OnServerTransceiverMessageReceived(object sender, MessageReceivedEventArgs<IUpdaterMessage> e)
        {
            ProcessMessage(e.Message);
        }

        public void ForceUseOfFixedSharpHostHandler()
        {
            m_handlerController.ForceUseOfFixedSharpHostHandler();
        }

        public Result InjectUpdate(Update update)
        {
            return m_handlerController.InjectUpdate(update);
        }

        /// <summary>
        /// Also called by ProcessMessage when a greetings message arrives from a connected client.
        /// </summary>
        public void SendGreetings(Application mainApplication, Application[] additionalApplications)
        {
            m_handlerController.HandleGreetings(mainApplication, additionalApplications);
        }

        public void Start()
        {
            StartHosting();
        }

        public void Stop()
        {
            StopHosting();
        }

        /// <summary>
        /// Only greetings are acted on; any other message type is dropped without logging.
        /// </summary>
        private void ProcessMessage(IUpdaterMessage updaterMessage)
        {
            GreetingsMessage greetingsMessage = updaterMessage as GreetingsMessage;
            if (greetingsMessage != null)
            {
                SendGreetings(greetingsMessage.MainApplication, greetingsMessage.AdditionalApplications.ToArray());
            }
        }

        /// <summary>
        /// Each raise passes this service as the sender along with a new empty EventArgs, and does
        /// nothing when there are no subscribers.
        /// </summary>
        private void RaiseApplicationConnected()
        {
            if (ApplicationConnected != null)
            {
                ApplicationConnected(this, new EventArgs());
            }
        }

        private void RaiseApplicationDisconnected()
        {
            if (ApplicationDisconnected != null)
            {
                ApplicationDisconnected(this, new EventArgs());
            }
        }

        private void RaiseHostConnected()
        {
            if (HostConnected != null)
            {
                HostConnected(this, new EventArgs());
            }
        }

        private void RaiseHostUpdated()
        {
            if (HostUpdated != null)
            {
                HostUpdated(this, new EventArgs());
            }
        }

        /// <summary>
        /// Calling this again while already hosting does nothing.
        /// </summary>
        private void StartHosting()
        {
            lock (m_isHostingSyncRoot)
            {
                if (m_isHosting)
                {
                    return;
                }

                try
                {
                    m_serverTransceiver.Connect();
                    // The flag is set only after Connect succeeds, so a failed start leaves the
                    // service not hosting and a later Start tries again.
                    m_isHosting = true;
                }
                catch (Exception exception)
                {
                    Logger.Instance.WriteError(TraceSourceType.Service, string.Format(
                        "The service can't start the server at the address {0}. Make sure port {1} is available. Exception: {2}.", 
                        m_serverTransceiver.IpEndPoint, 
                        m_serverTransceiver.IpEndPoint.Port, 
                        exception.Message));
                    // The exception is logged with the endpoint and port, then rethrown unchanged
                    // with `throw;` so the caller sees the original stack trace.
                    throw;
                }
            }
        }

        /// <summary>
        /// Each shutdown step has its own try block, so a failed disconnect still lets
        /// HandleGoodbye run. Errors are logged, not rethrown, and m_isHosting is cleared either
        /// way, so Start can be called again.
        /// </summary>
        private void StopHosting()
        {
            lock (m_isHostingSyncRoot)
            {
                if (!m_isHosting)
                {
                    return;
                }

                Logger.Instance.WriteInfo(TraceSourceType.Service, "The service has been asked to stop.");

                try
                {
                    m_serverTransceiver.Disconnect();
                }
                catch (Exception exception)
                {
                    Logger.Instance.WriteError(TraceSourceType.Service, string.Format(
                        "The service can't stop the server at the address {0}: {1}.", 
                        m_serverTransceiver.IpEndPoint, 
                        exception.Message));
                }

                try
                {
                    m_handlerController.HandleGoodbye();
                }
                catch (Exception exception)
                {
                    Logger.Instance.WriteError(TraceSourceType.Service, string.Format(
                        "The service can't stop the server at the address {0}: {1}.", 
                        m_serverTransceiver.IpEndPoint, 
                        exception.Message));
                }

                Logger.Instance.WriteInfo(TraceSourceType.Service, "The service has been stopped.");
                Logger.Instance.WriteSeparator(TraceSourceType.Service);

                m_isHosting = false;
            }
        }

        #endregion
    }
}
