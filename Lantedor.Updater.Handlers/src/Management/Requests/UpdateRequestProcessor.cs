/*
 * Runs an update request by choosing an updater from a table keyed by update type and then
 * application type, running it, and sending an update response to the host. Plate reader server
 * hotfixes go to a local hotfixer, and release upgrades for three application types share one
 * local upgrader. An upgrade can also finish through the upgrader's Completed event, in which case
 * a pool thread restores pairing details, waits for the patroller to reconnect and then sends a
 * response tagged with the event's request id.
 */
namespace Lantedor.Updater.Handlers.Management.Requests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Lantedor.Updater.Handlers.Deployer;
    using Lantedor.Updater.Handlers.Updaters;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Shared.Messaging;
    using Lantedor.Updater.Shared.Messaging.Service;

    internal sealed class UpdateRequestProcessor : RequestProcessor
    {
        #region Fields
        /// <summary>
        /// Two-level table from update type, then application type, to the updater handling that
        /// pair; filled once in the constructor.
        /// </summary>
        private readonly IDictionary<UpdateType, IDictionary<ApplicationType, IUpdater>> m_updaters;
        /// <summary>
        /// Set by DoUpdate and cleared by CompleteUpdate, so reconnections during an update can be
        /// forwarded to it.
        /// </summary>
        private IUpdater m_currentUpdater;
        #endregion

        #region Constructors
        public UpdateRequestProcessor(RequestProcessorContext context)
            : base(context)
        {
            m_updaters = new Dictionary<UpdateType,IDictionary<ApplicationType,IUpdater>>();

            InitializePlateReaderUpdater(context);
        }
        #endregion

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    foreach (var updaterByType in m_updaters.Values)
                    {
                        foreach (var updater in updaterByType.Values)
                        {
                            if (updater != null)
                            {
                                updater.Dispose();
                            }
                        }
                    }

                    m_updaters.Clear();
                }
            }

            base.Dispose(disposing);
        }
        #endregion

        private static void OnUpgraderResumed(object sender, EventArgs e)
        {
        }

        private void OnUpgraderCompleted(object sender, UpgradeStatusChangedEventArgs e)
        {
            // Ignored unless the event carries a MobileSharpHost with a known patroller endpoint,
            // since CompleteUpgrade copies that endpoint into the current host before waiting.
            var previousMobileSharpHost = e.Host as MobileSharpHost;
            if (previousMobileSharpHost == null || previousMobileSharpHost.LastKnownPatrollerEndPoint == null)
            {
                return;
            }

            // Queued on the thread pool so the event raiser is not held while CompleteUpgrade
            // waits for the patroller.
            ThreadPool.QueueUserWorkItem(o => CompleteUpgrade(previousMobileSharpHost, e));
        }

        #region RequestProcessor Members

        public override void Execute(MobileSharpRequest request)
        {
            var updateRequest = request as UpdateRequest;

            if (updateRequest == null)
            {
                throw new ArgumentException("UpdateRequest was expected.");
            }

            try
            {
                StartPing();
                // A null result skips the response in CompleteUpdate; StopPing still runs if
                // DoUpdate or CompleteUpdate throws.
                var result = DoUpdate(updateRequest);
                CompleteUpdate(updateRequest, result);
            }
            finally
            {
                StopPing();
            }
        }

        public override void HandleApplicationReconnection(Application mainApplication, Application[] additionalApplications)
        {
            base.HandleApplicationReconnection(mainApplication, additionalApplications);

            // Can be null on unsupported packages
            if (m_currentUpdater != null)
            {
                // Also null after CompleteUpdate finishes, so reconnections between requests reach
                // only the base handling.
                m_currentUpdater.HandleApplicationReconnection(mainApplication);
            }
        }

        #endregion

        #region Private Methods

        private static void DisableEventLogger()
        {
            Logger.Instance.RemoveLogger(typeof(EventLogger));
        }

        private static void EnableEventLogger()
        {
            Logger.Instance.AppendLogger(new EventLogger());
        }

        private void CompleteUpdate(UpdaterMessage updateRequest, Result result)
        {
            // A null result sends nothing and leaves the request unprocessed, since
            // RaiseRequestProcessed is only reached past this check.
            if (result == null)
            {
                return;
            }

            var response = new UpdateResponse
            {
                Endpoint = updateRequest.Endpoint,
                RequestId = updateRequest.Id,
                Succeeded = result.Succeeded,
                Failure = result.Failure
            };

            try
            {
                // The host notification is sent outside SendBackResponse, so an
                // ObjectDisposedException from it propagates; the finally still clears the updater
                // and marks the request processed.
                Context.MobileSharpHost.UpdateLatestPackageInstalled();

                Context.Proxy.Send(new HostNotificationMessage(Context.MobileSharpHost));
                SendBackResponse(response);
            }
            finally
            {
                m_currentUpdater = null;
                RaiseRequestProcessed();
            }
        }

        private void CompleteUpgrade(MobileSharpHost previousMobileSharpHost, UpgradeStatusChangedEventArgs e)
        {
            // The patroller endpoint and pairing token are copied from the host carried by the
            // event into the current host before it is updated and announced.
            Context.MobileSharpHost.LastKnownPatrollerEndPoint = previousMobileSharpHost.LastKnownPatrollerEndPoint;
            Context.MobileSharpHost.PairingToken = previousMobileSharpHost.PairingToken;
            Context.MobileSharpHost.UpdateLatestPackageInstalled();
            Context.NotifyHostChange();

            Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("Update completed. Asking for reconnecting Patroller located at {0}.", Context.MobileSharpHost.LastKnownPatrollerEndPoint));
            LogHelper.LogHostApplicationsDetails(Context.MobileSharpHost);

            Context.WaitForReconnectedPatroller();

            // Any upgrade status other than Completed is reported as UpgradeFailed. Unlike
            // CompleteUpdate, this path does not call RaiseRequestProcessed.
            var response = new UpdateResponse
            {
                RequestId = e.RequestId,
                Succeeded = e.UpgradeStatus == UpgradeStatus.Completed,
                Failure = e.UpgradeStatus == UpgradeStatus.Completed ? Failure.None : Failure.UpgradeFailed
            };

            SendBackResponse(response);
        }

        private Result DoUpdate(UpdateRequest updateRequest)
        {
            Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("Starting update (Request id = {0})", updateRequest.Id));

            m_currentUpdater = GetUpdater(updateRequest.Context.Manifest);

            // A manifest with no matching updater still gets a response, built by
            // BuildUnsupportedUpdate, rather than a null result.
            if (m_currentUpdater == null)
            {
                return Result.BuildUnsupportedUpdate();
            }

            try
            {
                // The event logger is attached only for the duration of the update and removed in
                // finally, even if Update throws.
                EnableEventLogger();
                return m_currentUpdater.Update(updateRequest.Context, updateRequest);
            }
            finally
            {
                DisableEventLogger();
            }
        }

        private IUpdater GetUpdater(Manifest manifest)
        {
            // Example: Release with PlateReaderServer finds the outer entry but no inner one and
            // returns null, as does any update type not registered.
            if (!m_updaters.ContainsKey(manifest.Metadata.UpdateType))
            {
                return null;
            }

            bool containsKey = m_updaters[manifest.Metadata.UpdateType].ContainsKey(manifest.Metadata.ApplicationType);

            if (!containsKey)
            {
                return null;
            }

            return m_updaters[manifest.Metadata.UpdateType][manifest.Metadata.ApplicationType];
        }

        private void InitializePlateReaderUpdater(RequestProcessorContext context)
        {
            // Patching
            m_updaters.Add(UpdateType.Hotfix, new Dictionary<ApplicationType, IUpdater>());
            var hotfixer = new LocalApplicationHotfixer(context.UpdaterServiceDownloadManager, context.Proxy);
            m_updaters[UpdateType.Hotfix].Add(ApplicationType.PlateReaderServer, hotfixer);

            // Upgrading
            m_updaters.Add(UpdateType.Release, new Dictionary<ApplicationType, IUpdater>());

            var upgrader = new LocalApplicationUpgrader(context.Proxy, context.UpdaterServiceDownloadManager);
            // One upgrader instance serves all three release application types, so a single
            // Completed subscription covers them.
            m_updaters[UpdateType.Release].Add(ApplicationType.SharpOS, upgrader);
            m_updaters[UpdateType.Release].Add(ApplicationType.SharpFirmware, upgrader);
            m_updaters[UpdateType.Release].Add(ApplicationType.UpdaterService, upgrader);

            upgrader.Completed += OnUpgraderCompleted;
            upgrader.Resumed += OnUpgraderResumed;

            // Called after the handlers are attached, so if resuming an existing upgrade raises
            // Completed, OnUpgraderCompleted receives it.
            upgrader.FindExistingUpgrade();
        }

        private void SendBackResponse(MobileSharpResponse updateResponse)
        {
            try
            {
                Logger.Instance.WriteInfo(TraceSourceType.Management, String.Format("Update result: {0} [{1}] (Request Id = {2})", updateResponse.Succeeded, updateResponse.Failure, updateResponse.RequestId));
                // Only ObjectDisposedException is swallowed, leaving the send skipped without
                // error; other send failures propagate to the caller.
                Context.Proxy.Send(updateResponse);
            }
            catch (ObjectDisposedException)
            {
                // Do not complete the request if the socket is closed.
            }
        }
        #endregion
    }
}
