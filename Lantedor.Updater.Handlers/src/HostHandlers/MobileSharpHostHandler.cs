/*
 * Lets a host whose main application is a PlateReaderApplication talk to its client through a
 * PairingProxy. The constructor links the proxy's Connected event to the inherited ReadyEvent. It
 * routes received messages to a RequestScheduler. It also builds a RequestProcessorContext, shared
 * by the scheduler, whose HostChanged event is passed on through NotifyHostChange. Greetings and
 * goodbyes are partly put on hold while the scheduler reports an update in progress. Update
 * completions are answered to the client, and a main application that has stopped is treated as a
 * goodbye.
 */
using System;
using Lantedor.Updater.Handlers.Management.Requests;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater.Handlers.HostHandlers
{
    internal sealed class MobileSharpHostHandler : HostHandler
    {
        #region Private Fields
        private readonly PairingProxy m_pairingProxy;
        private readonly RequestProcessorContext m_requestProcessorContext;
        private readonly RequestScheduler m_requestScheduler;
        #endregion

        #region Public Properties

        /// <summary>
        /// Because of the "as" cast, this is null when CurrentHost is not a MobileSharpHost.
        /// </summary>
        public MobileSharpHost MobileSharpHost
        {
            get
            {
                return CurrentHost as MobileSharpHost;
            }
        }
        #endregion

        #region Constructors
        public MobileSharpHostHandler(Host mobileSharpHost, UpdaterServiceApplication updaterServiceApplication, Application application, IUpdaterCallback updaterCallback) : base(mobileSharpHost, updaterServiceApplication)
        {
            // Only the type of application is checked; it is not stored. "is" is false for null,
            // so a null application throws here too.
            if (!(application is PlateReaderApplication))
                throw new ArgumentException("Client is expected to be an instance of MobileSharpClient");

            // The proxy is created first because the context and its download manager both take
            // it.
            m_pairingProxy = new PairingProxy(MobileSharpHost);
            m_pairingProxy.Connected += OnPairingProxyConnected;
            m_pairingProxy.Transceiver.MessagesReceived += OnTransceiverMessagesReceived;

            m_requestProcessorContext = new RequestProcessorContext(m_pairingProxy)
                {
                    ServiceInstallationPath = UpdaterServiceApplication.InstallationPath,
                    MobileSharpHost = MobileSharpHost,
                    UpdaterServiceDownloadManager = new UpdaterServiceDownloadManager(m_pairingProxy),
                    UpdaterCallback = updaterCallback,
                    Proxy = m_pairingProxy
                };
            m_requestProcessorContext.HostChanged += OnRequestProcessorContextHostChanged;

            // Built last, because the scheduler needs the fully initialised context.
            m_requestScheduler = new RequestScheduler(m_requestProcessorContext);
        }
        #endregion

        #region Disposable pattern
        /// <summary>
        /// Handlers are detached and the proxy is disposed before the scheduler, so received
        /// messages stop reaching the scheduler before it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed && disposing)
            {
                m_pairingProxy.Transceiver.MessagesReceived -= OnTransceiverMessagesReceived;
                m_pairingProxy.Connected -= OnPairingProxyConnected;
                m_pairingProxy.Dispose();

                m_requestScheduler.Dispose();

                m_requestProcessorContext.HostChanged -= OnRequestProcessorContextHostChanged;
                m_requestProcessorContext.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// state must be the UpdateRequest that was passed when the update started; any other
        /// value, null included, throws. The response echoes the request Id so the client can match
        /// it.
        /// </summary>
        public override void OnUpdateCompleted(Application application, Result result, object state)
        {
            var updateRequest = state as UpdateRequest;
            if (updateRequest == null)
                throw new ArgumentNullException("state");

            var updateResponse = new UpdateResponse
                {
                    RequestId = updateRequest.Id,
                    Succeeded = result.Succeeded,
                    Failure = result.Failure
                };

            try
            {
                // The response is sent only while paired; if the proxy is not connected it is
                // dropped, not queued.
                if (m_pairingProxy.IsConnected)
                    m_pairingProxy.Transceiver.Send(updateResponse);

                // Manage the case where the client is no longer running and no disconnection occured
                if (!CurrentHost.MainApplication.IsRunning())
                    HandleGoodbye();
            }
            catch (ObjectDisposedException)
            { }
        }

        #region Event Handlers

        /// <summary>
        /// The handler counts as ready once pairing connects.
        /// </summary>
        private void OnPairingProxyConnected(object sender, EventArgs e)
        {
            ReadyEvent.Set();
        }

        private void OnRequestProcessorContextHostChanged(object sender, EventArgs e)
        {
            NotifyHostChange();
        }

        /// <summary>
        /// Only MobileSharpRequest messages are queued; other message types are ignored. After
        /// disposal the rest of the batch is discarded.
        /// </summary>
        private void OnTransceiverMessagesReceived(object sender, MessagesReceivedEventArgs e)
        {
            foreach (MobileSharpMessage commandMessage in e.Messages)
            {
                if (Disposed)
                    break;
                if (commandMessage is MobileSharpRequest)
                    m_requestScheduler.QueueRequest(commandMessage as MobileSharpRequest);
            }
        }
        #endregion

        #region Public methods

        public void DisableDownloadManager()
        {
            m_requestProcessorContext.DisableDownloadManager();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// While an update runs, the goodbye is ignored entirely: the base handling is skipped and
        /// the proxy keeps running. Otherwise the base runs first, then the proxy stops, then the
        /// scheduler is told.
        /// </summary>
        public override void HandleGoodbye()
        {
            if (m_requestScheduler.IsUpdating)
            {
                Logger.Instance.WriteInfo(TraceSourceType.ServerOperation, "** Application disconnection handling has been ignored since an update is being applied.");
                return;
            }

            base.HandleGoodbye();
            m_pairingProxy.Stop();
            m_requestScheduler.HandleApplicationDisconnection();
        }

        /// <summary>
        /// The base handling and the scheduler's reconnection handling run even during an update.
        /// Only the restart of the discovery server, which lets pairing resume, is put off.
        /// </summary>
        public override void HandleGreetings(Application mainApplication, Application[] additionalApplications)
        {
            if (!(mainApplication is PlateReaderApplication))
                throw new ArgumentException("application must be of type PlateReaderApplication.");

            base.HandleGreetings(mainApplication, additionalApplications);

            m_requestScheduler.HandleClientReconnection(mainApplication, additionalApplications);
            
            if (m_requestScheduler.IsUpdating)
            {
                Logger.Instance.WriteInfo(TraceSourceType.ServerOperation, "** Application connection pairing has been put on hold until the update is completed.");
                return;
            }

            m_pairingProxy.StartDiscoveryServer();
        }

        /// <summary>
        /// Unlike OnUpdateCompleted, this sends without checking IsConnected.
        /// </summary>
        public override void SendNotification(ProviderStatusNotification notification)
        {
            m_pairingProxy.Transceiver.Send(notification);
        }

        public override Type SupportedApplication
        {
            get { return typeof(PlateReaderApplication); }
        }

        #endregion
    }
}
