/*
 * Handles a rollback request by asking a local application hotfixer to roll back the targeted
 * application and reporting the outcome to the host. The hotfixer is created once per processor,
 * also receives application reconnections, and is disposed with the processor. When the proxy is
 * connected, the host's installed-package state is refreshed and announced before the rollback
 * response is sent.
 */
namespace Lantedor.Updater.Handlers.Management.Requests
{
    using System;

    using Lantedor.Updater.Handlers.Updaters;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Messaging;
    using Lantedor.Updater.Shared.Messaging.Service;

    internal sealed class RollbackRequestProcessor : RequestProcessor
    {
        #region Fields
        private readonly LocalApplicationHotfixer m_plateReaderHotfixer;
        #endregion

        #region Constructors
        public RollbackRequestProcessor(RequestProcessorContext context)
            : base(context)
        {
            m_plateReaderHotfixer = new LocalApplicationHotfixer(context.UpdaterServiceDownloadManager, context.Proxy);
        }
        #endregion

        #region RequestProcessor Members
        public override void Execute(MobileSharpRequest request)
        {
            var rollbackRequest = request as RollbackRequest;

            if (rollbackRequest == null)
            {
                throw new ArgumentException("RollbackRequest was expected.");
            }

            StartPing();

            try
            {
                var rollbackResult = m_plateReaderHotfixer.Rollback(rollbackRequest.TargetContext);

                var rollbackResponse = new RollbackResponse
                {
                    Endpoint = rollbackRequest.Endpoint,
                    RequestId = rollbackRequest.Id,
                    Succeeded = rollbackResult.Succeeded,
                    Failure = rollbackResult.Failure
                };

                try
                {
                    // When disconnected nothing is sent, yet the request is still marked processed
                    // below; only an ObjectDisposedException from the sends skips
                    // RaiseRequestProcessed.
                    if (Context.Proxy.IsConnected)
                    {
                        // The host record is updated and the host notification is sent on the
                        // proxy before the rollback response.
                        Context.MobileSharpHost.UpdateLatestPackageInstalled();
                        Context.NotifyHostChange();

                        Context.Proxy.Send(new HostNotificationMessage(Context.MobileSharpHost));
                        Context.Proxy.Send(rollbackResponse);

                        Logger.Instance.WriteInfo(String.Format("Response sent: {0} ({1})", rollbackResponse.Succeeded, rollbackResponse.Failure));
                    }
                    else
                    {
                        Logger.Instance.WriteInfo(String.Format("Unable to send response because the host is disconnected. Response: {0} ({1})", rollbackResponse.Succeeded, rollbackResponse.Failure));
                    }

                    RaiseRequestProcessed();
                }
                catch (ObjectDisposedException)
                {
                    // Do not complete the request if the socket is closed.
                }
            }
            finally
            {
                // Runs whether the rollback succeeds, throws or the send fails, so the ping never
                // outlives Execute.
                StopPing();
            }
        }

        public override void HandleApplicationReconnection(Application mainApplication, Application[] additionalApplications)
        {
            base.HandleApplicationReconnection(mainApplication, additionalApplications);

            // Base handling runs first, then the hotfixer receives the main application; the
            // additional applications are not passed to it.
            m_plateReaderHotfixer.HandleApplicationReconnection(mainApplication);
        }
        #endregion

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            // The hotfixer is disposed only on the first explicit dispose; base.Dispose is called
            // in every case.
            if (!Disposed)
            {
                if (disposing)
                {
                    m_plateReaderHotfixer.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
