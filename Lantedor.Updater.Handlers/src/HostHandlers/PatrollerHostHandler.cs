/*
 * Runs the update lifecycle of a patroller host. It connects to the application service and the
 * provider proxy, tracks paired hosts, and turns dispatcher-ready updates into either automatic
 * installs or permission prompts. Accepted updates and rejections (rollbacks) run asynchronously
 * through the update controller and finish in PostProcessOperation. While an operation or a local
 * upgrade is running, greetings, goodbyes and host refreshes are held back, and the accept/reject
 * handlers are detached so no second operation can start. Host changes are serialized on
 * m_hostSyncRoot, and provider subscriptions after pairing connections are batched by a one-shot
 * timer.
 */
namespace Lantedor.Updater.Handlers.HostHandlers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Lantedor.Updater.Handlers.Deployer;
    using Lantedor.Updater.Handlers.Helpers;
    using Lantedor.Updater.Handlers.Management.Pairing;
    using Lantedor.Updater.Handlers.Net;
    using Lantedor.Updater.Handlers.Services;
    using Lantedor.Updater.Handlers.Updaters;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Entities;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Shared.Messaging.Provider;
    using Lantedor.Updater.Shared.Runtime;
    using Lantedor.Updater.Shared.Threading;

    /// <summary>
    /// PatrollerHostHandler class.
    /// </summary>
    internal sealed class PatrollerHostHandler : ManifestHostHandler
    {
        #region Constructors

        /// <summary>
        /// Initializes static members of the <see cref="PatrollerHostHandler"/> class.
        /// </summary>
        static PatrollerHostHandler()
        {
            // Initial wait before subscribing after the first paired host connects; see
            // PostponeNotifications.
            DelayUponSharpConnection = TimeSpan.FromSeconds(10);
            // Each later connection pushes the pending subscription back by this amount, counted
            // from that connection rather than from the first one.
            AdditionnalDelayUponSharpConnection = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PatrollerHostHandler"/> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="updaterServiceApplication">The updater instance.</param>
        /// <param name="application">The greetings client application.</param>
        /// <param name="updaterCallback">The callback to use for remote calling into the updater.</param>
        public PatrollerHostHandler(PatrollerHost host, UpdaterServiceApplication updaterServiceApplication, ClientApplication application, IUpdaterCallback updaterCallback)
            : base(host, updaterServiceApplication, application, updaterCallback)
        {
            Logger.Instance.AppendLogger(new EventLogger());
            m_providerDownloadManager = new ProviderDownloadManager(Proxy);
            m_applicationServiceClient = new ApplicationServiceClient();
            // The cast throws if the host's main application is not a PatrollerApplication;
            // HandleGreetings connects again with the Id from the greeting.
            m_applicationServiceClient.Connect(CurrentHost, ((PatrollerApplication)CurrentHost.MainApplication).Id);
            m_pairingService = new PairingService(Proxy, m_providerDownloadManager);
            m_pairingService.Changed += OnPairingServiceChanged;
            // The controller is built on the same client, proxy, download manager and pairing
            // service, which is why Dispose releases it before them.
            m_patrollerUpdateController = new PatrollerUpdateController(m_applicationServiceClient, Proxy, m_providerDownloadManager, m_pairingService);
            m_applicationServiceClient.UpdateRejected += OnApplicationServiceClientUpdateRejected;
            m_applicationServiceClient.UpdateAccepted += OnApplicationServiceClientUpdateAccepted;
            // Must run after the handlers above are attached, because it begins by detaching them
            // and disabling processing.
            LookForOngoingUpgrades();
        }
        #endregion

        #region Static fields
        #endregion

        #region Static properties

        /// <summary>
        /// Gets or sets the additionnal delay to wait to warranty Sharp connection events. This is needed because sharp generates host + role + host connectivity.
        /// </summary>
        public static TimeSpan AdditionnalDelayUponSharpConnection { get; set; }
        /// <summary>
        /// Gets or sets the delay to wait to warranty Sharp connection events. This is needed because sharp generates host + role + host connectivity.
        /// </summary>
        public static TimeSpan DelayUponSharpConnection { get; set; }
        #endregion

        #region Instance fields
        /// <summary>
        /// Guards CurrentHost changes, provider subscriptions and result notifications; where both
        /// locks are taken, this one is taken first.
        /// </summary>
        private readonly object m_hostSyncRoot = new object();
        /// <summary>
        /// Guards m_isUpdating together with the attaching and detaching of the accept/reject
        /// handlers that goes with it.
        /// </summary>
        private readonly object m_isUpdatingSyncRoot = new object();

        // ReSharper disable InconsistentNaming
        private readonly ApplicationServiceClient m_applicationServiceClient;
        private readonly PairingService m_pairingService;
        private readonly PatrollerUpdateController m_patrollerUpdateController;
        private readonly ProviderDownloadManager m_providerDownloadManager;
        /// <summary>
        /// Set by DisableUpdateProcessing and LookForOngoingUpgrades; cleared by
        /// EnableUpdateProcessing and Dispose.
        /// </summary>
        private bool m_isUpdating;
        /// <summary>
        /// Created on the first paired-host connection and reused for all later ones; it fires once
        /// per due time and never repeats.
        /// </summary>
        private Timer m_subscriptionTimer;
        // ReSharper restore InconsistentNaming
        #endregion

        #region Instance properties

        public bool IsUpdating
        {
            get
            {
                lock (m_isUpdatingSyncRoot)
                {
                    // A local upgrade found by the controller counts as updating even when the
                    // flag is false, so greetings, goodbyes and host refreshes are held back
                    // during it too.
                    return m_isUpdating || m_patrollerUpdateController.IsLocalUpgrade;
                }
            }
        }
        public override Type SupportedApplication
        {
            get
            {
                // Only PatrollerApplication hosts are handled; HandleGreetings rejects any other
                // type.
                return typeof(PatrollerApplication);
            }
        }
        #endregion

        #region Instance indexers
        #endregion

        #region Instance methods

        /// <summary>
        /// Disposes unmanaged and optionally managed resources used by the current instance of this class.
        /// </summary>
        /// <param name="disposing">true to dispose of managed resources; or false to dispose of only unmanaged resources.</param>
        /// <remarks>Override this method to dispose resources held by the current instance of the class.</remarks>
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs at most once, but base.Dispose is called in every case.
            if (Disposed == false)
            {
                if (disposing)
                {
                    m_patrollerUpdateController.UpdateResumed -= OnApplicationUpgradeResumed;
                    m_patrollerUpdateController.UpdateCompleted -= OnApplicationUpgradeCompleted;

                    lock (m_isUpdatingSyncRoot)
                    {
                        // When m_isUpdating is true, DisableUpdateProcessing has already detached
                        // these handlers, so they are not removed a second time.
                        if (m_isUpdating == false)
                        {
                            m_applicationServiceClient.UpdateRejected -= OnApplicationServiceClientUpdateRejected;
                            m_applicationServiceClient.UpdateAccepted -= OnApplicationServiceClientUpdateAccepted;
                        }
                        // Cleared so that a later EnableUpdateProcessing returns early instead of
                        // re-attaching the handlers after disposal.
                        m_isUpdating = false;
                    }

                    // Guarded because Dispatcher can be null; the handler being removed was
                    // attached in BuildManifestDispatcher.
                    if (Dispatcher != null)
                    {
                        Dispatcher.UpdateReady -= OnDispatcherUpdateReady;
                    }

                    m_pairingService.Changed -= OnPairingServiceChanged;
                    m_pairingService.Dispose();

                    if (m_subscriptionTimer != null)
                    {
                        m_subscriptionTimer.Dispose();
                    }

                    // The controller is disposed before the download manager, proxy and client it
                    // was constructed with.
                    m_patrollerUpdateController.Dispose();
                    m_providerDownloadManager.Dispose();
                    Proxy.Dispose();
                    m_applicationServiceClient.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void OnApplicationServiceClientUpdateAccepted(object sender, UpdateActionEventArgs e)
        {
            Logger.Instance.WriteDebug(TraceSourceType.Handler, "An update installation has been ordered by the user.");
            // User-accepted updates wait for the scope currently being processed before processing
            // is disabled. Automatic installs from OnDispatcherUpdateReady do not wait.
            PerformUpdate(e.ContextId, e.Hosts, true);
        }

        private void OnApplicationServiceClientUpdateRejected(object sender, UpdateActionEventArgs e)
        {
            Logger.Instance.WriteDebug(TraceSourceType.Handler, "An update uninstallation has been ordered by the user.");
            // Rejection rolls back the listed hosts for the given application type; the result
            // arrives in EndRollbackCallback.
            PerformRollback(e.Hosts, e.ApplicationType);
        }

        private void OnApplicationUpgradeCompleted(object sender, UpgradeStatusChangedEventArgs e)
        {
            // An event carrying NoUpgradeOngoingGuid only re-enables processing: no host refresh,
            // result notification or pairing is done.
            if (e.RequestId != LocalApplicationUpgrader.NoUpgradeOngoingGuid)
            {
                TargetContext targetContext;

                lock (m_hostSyncRoot)
                {
                    // Refreshes CurrentHost first, which applies any greetings postponed during
                    // the upgrade, and then resubscribes with the refreshed host.
                    UpdateHostAndNotifyPatroller();
                    Proxy.Subscribe(CurrentHost);

                    if (e.Host != null)
                    {
                        // Only UpgradeStatus.Completed is reported as success; any other status is
                        // reported as an unknown failure.
                        targetContext = new TargetContext
                        {
                            Host = e.Host,
                            ApplicationType = e.Metadata.ApplicationType,
                            Result = e.UpgradeStatus == UpgradeStatus.Completed ? Result.BuildSuccess() : Result.BuildUnknownFailure()
                        };

                        m_applicationServiceClient.NotifyUpdateResult(new[] { targetContext });
                    }
                }

                // Pairing is triggered outside the host lock.
                m_pairingService.TriggerPairing(CurrentHost.MainApplication as PatrollerApplication);
            }
            // Runs on both paths. It clears m_isUpdating and re-attaches the accept/reject
            // handlers set aside by OnApplicationUpgradeResumed or LookForOngoingUpgrades.
            EnableUpdateProcessing();
        }

        private void OnApplicationUpgradeResumed(object sender, EventArgs e)
        {
            // A resumed upgrade blocks new updates until OnApplicationUpgradeCompleted re-enables
            // processing.
            DisableUpdateProcessing(true);
        }

        private void OnDispatcherUpdateReady(object sender, UpdateReadyEventArgs e)
        {
            LogHelper.LogUpdateReadyForTargets(e.Update);

            // Updates that need permission are only announced, and installation then starts from
            // OnApplicationServiceClientUpdateAccepted. Other updates install at once for the
            // hosts they target, without waiting for the current scope.
            if (e.Update.Scope.RequirePermission)
            {
                m_applicationServiceClient.NotifyUpdateAvailability(e.Update);
            }
            else
            {
                Logger.Instance.WriteDebug(string.Format("Installing {0} for {1} automatically.", e.Update.Scope.UpdateType, e.Update.Scope.ApplicationType));
                PerformUpdate(e.Update.Id, e.Update.GetTargetedHosts(), false);
            }
        }

        private void OnPairingServiceChanged(object sender, PairingChangedEventArgs e)
        {
            lock (m_hostSyncRoot)
            {
                if (e.Connected)
                {
                    CurrentHost.AddAttachedHost(e.Host);
                }
                else
                {
                    CurrentHost.RemoveAttachedHost(e.Host);
                }

                // The attached-host list still changes during an update. The refresh and
                // notification wait for PostProcessOperation or OnApplicationUpgradeCompleted,
                // both of which call UpdateHost.
                if (IsUpdating)
                {
                    Logger.Instance.WriteDebug(TraceSourceType.Handler, "Host will NOT be updated yet because an update is being performed. " + CurrentHost.AttachedHosts.Count());
                    return;
                }

                UpdateHostAndNotifyPatroller();

                // A disconnection resubscribes at once. A connection goes through the timer, so
                // several hosts connecting in a burst lead to a single subscription.
                if (e.Connected == false)
                {
                    Proxy.Subscribe(CurrentHost);
                }
                else
                {
                    PostponeNotifications();
                }
            }
        }

        public override void HandleGoodbye()
        {
            // During an update the disconnect is ignored. PostProcessOperation calls this again
            // after the operation if the main application is no longer running.
            if (IsUpdating)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Handler, "** Application disconnection handling has been ignored since an update is being applied.");
                return;
            }

            base.HandleGoodbye();

            // Pairing state is cleared only after the base goodbye handling.
            m_pairingService.Clear();
        }

        /// <summary>
        /// Handles the connection greetings.
        /// </summary>
        /// <param name="mainApplication">The main application. Can not be null.</param>
        /// <param name="additionalApplications">The additional applications.</param>
        /// <exception cref="System.ArgumentException">application must be of type PatrollerApplication.</exception>
        public override void HandleGreetings(Application mainApplication, Application[] additionalApplications)
        {
            var patrollerApplication = mainApplication as PatrollerApplication;
            // Checked before anything else, so a wrong type changes no state.
            if (patrollerApplication == null)
            {
                throw new ArgumentException("application must be of type PatrollerApplication.");
            }

            // The service client and the proxy are reconnected in both branches below, even while
            // an update is running.
            m_applicationServiceClient.Connect(CurrentHost, patrollerApplication.Id);

            Proxy.Connect();

            if (IsUpdating)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Handler, "** Application connection handling has been postponed until the update is completed.");
                // The controller keeps these applications, and UpdateHost applies them when the
                // operation finishes.
                m_patrollerUpdateController.PostponeGreetings(mainApplication, additionalApplications);
            }
            else
            {
                lock (m_hostSyncRoot)
                {
                    base.HandleGreetings(patrollerApplication, additionalApplications);
                    // The host is refreshed and announced before subscribing and pairing, so both
                    // of those use the greeted applications.
                    UpdateHostAndNotifyPatroller();
                    Proxy.Subscribe(CurrentHost);
                    m_pairingService.TriggerPairing(CurrentHost.MainApplication as PatrollerApplication);
                }
            }
        }

        protected override UpdateScopeDispatcher BuildManifestDispatcher()
        {

            // The dispatcher shares this handler's pairing service, host and proxy, so the updates
            // it produces target the hosts this handler tracks.
            var context = new HostHandlerContext
            {
                ServiceInstallationPath = UpdaterServiceApplication.InstallationPath,
                PairingService = m_pairingService,
                Host = CurrentHost,
                ProviderProxy = Proxy,
                UpdaterCallback = UpdaterCallback
            };

            var dispatcher = new UpdateScopeDispatcher(context);
            // Every dispatcher built here reports ready updates to OnDispatcherUpdateReady;
            // Dispose removes that subscription.
            dispatcher.UpdateReady += OnDispatcherUpdateReady;
            return dispatcher;
        }

        private bool DisableUpdateProcessing(bool waitForScopeBeingProcessed)
        {
            lock (m_isUpdatingSyncRoot)
            {
                // The flag keeps the handlers from being detached twice when processing is
                // disabled again during an update.
                if (m_isUpdating == false)
                {
                    m_isUpdating = true;
                    m_applicationServiceClient.UpdateRejected -= OnApplicationServiceClientUpdateRejected;
                    m_applicationServiceClient.UpdateAccepted -= OnApplicationServiceClientUpdateAccepted;
                }
            }
            // DisableProcessing is called on every call, even when m_isUpdating was already set.
            DisableProcessing(waitForScopeBeingProcessed);
            return true;
        }

        private void EnableUpdateProcessing()
        {
            lock (m_isUpdatingSyncRoot)
            {
                // If the flag is not set, nothing is re-attached and EnableProcessing is not
                // called.
                if (m_isUpdating == false)
                {
                    return;
                }
                m_isUpdating = false;
                m_applicationServiceClient.UpdateAccepted += OnApplicationServiceClientUpdateAccepted;
                m_applicationServiceClient.UpdateRejected += OnApplicationServiceClientUpdateRejected;
            }
            EnableProcessing();
        }

        private void EndRollbackCallback(IAsyncResult asyncResult)
        {
            try
            {
                // After disposal the operation is neither ended nor processed, but the async
                // result is still disposed in finally.
                if (Disposed)
                {
                    return;
                }

                // AsyncState is the controller that PerformRollback passed as the state argument.
                var controller = asyncResult.AsyncState as HostUpdateController;
                if (controller == null)
                {
                    throw new ArgumentException("asyncResult.AsyncState should be an instance of HostUpdateController");
                }

                UpdateResult updateResult = controller.EndRollback(asyncResult);
                // isUpdate false makes the results report RolledBack and go straight to
                // NotifyUpdateResult.
                PostProcessOperation(false, updateResult);
            }
            finally
            {
                // Runs on every path, including the early return and the exception above.
                var disposable = (AsyncResult)asyncResult;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        private void EndUpdateCallback(IAsyncResult asyncResult)
        {
            try
            {
                if (Disposed)
                {
                    return;
                }

                // AsyncState is the controller that PerformUpdate passed as the state argument.
                var controller = asyncResult.AsyncState as HostUpdateController;
                if (controller == null)
                {
                    throw new ArgumentException("asyncResult.AsyncState should be an instance of HostUpdateController");
                }

                UpdateResult updateResult = controller.EndUpdate(asyncResult);
                // isUpdate true makes the results report Updated and adds the availability and
                // discard handling of ProcessResult(UpdateResult).
                PostProcessOperation(true, updateResult);
            }
            finally
            {
                var disposable = (AsyncResult)asyncResult;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        private Host GetLatestHostInformation(Host host)
        {
            // Host.Equals finds the refreshed copy in CurrentHost.AllHosts; when the host is no
            // longer listed, the passed instance is returned unchanged.
            Host latestVersion = CurrentHost.AllHosts.FirstOrDefault(h => h.Equals(host));
            return latestVersion ?? host;
        }

        private void LookForOngoingUpgrades()
        {
            // Processing is disabled before the controller events are attached, so a resumed or
            // completed event raised during the search finds it already disabled.
            DisableUpdateProcessing(true);
            m_patrollerUpdateController.UpdateResumed += OnApplicationUpgradeResumed;
            m_patrollerUpdateController.UpdateCompleted += OnApplicationUpgradeCompleted;
            lock (m_isUpdatingSyncRoot)
            {
                m_patrollerUpdateController.FindExistingUpgrade();
                // A found local upgrade keeps m_isUpdating true until
                // OnApplicationUpgradeCompleted; otherwise the flag is set to false here.
                m_isUpdating = m_patrollerUpdateController.IsLocalUpgrade;
            }
            // ReadyEvent is signalled only after the search for an existing upgrade has finished.
            ReadyEvent.Set();
        }

        private void NotifyPatrollerAndRole()
        {
            try
            {
                m_applicationServiceClient.NotifyHostConnectivity(CurrentHost, true);

                // Availability is sent again only for pending updates that need permission;
                // automatic updates are not announced.
                foreach (Update update in Dispatcher.GetUpdates())
                {
                    if (update.Scope.RequirePermission)
                    {
                        m_applicationServiceClient.NotifyUpdateAvailability(update);
                    }
                }

                // An ObjectDisposedException from any of these calls is swallowed, so the caller
                // continues with NotifyHostChange.
                Proxy.Subscribe(CurrentHost);
            }
            catch (ObjectDisposedException)
            {
                // Probably due to proxy client losing connectivity
            }
        }

        private void PerformRollback(IEnumerable<Host> hosts, ApplicationType applicationType)
        {
            if (DisableUpdateProcessing(true) == false)
            {
                return;
            }

            // Targets are chosen from the current host and its paired hosts for the given
            // application type.
            var selector = new TargetSelector(CurrentHost, m_pairingService);
            IList<TargetContext> targetContexts = selector.SelectTargets(applicationType, hosts);
            m_patrollerUpdateController.BeginRollback(targetContexts, applicationType, EndRollbackCallback, m_patrollerUpdateController);
        }

        private void PerformUpdate(Guid updateId, ICollection<Host> hosts, bool waitForCurrentScopeToBeProcessed)
        {
            if (DisableUpdateProcessing(waitForCurrentScopeToBeProcessed) == false)
            {
                return;
            }

            Update update = GetUpdate(updateId);

            var selector = new TargetSelector(CurrentHost, m_pairingService);
            // Targets are selected from the update and the hosts named by the caller, and the
            // controller is passed as async state for EndUpdateCallback.
            IList<TargetContext> targetContexts = selector.SelectTargets(update, hosts);
            m_patrollerUpdateController.BeginUpdate(update, targetContexts, EndUpdateCallback, m_patrollerUpdateController);
        }

        private void PostponeNotifications()
        {
            // Example with the default delays: a host connects at 0 s, so the subscription is due
            // at 10 s; another host connects at 3 s, which moves it to 8 s. Once the timer has
            // fired it is kept, so every later connection waits 5 s.
            if (m_subscriptionTimer == null)
            {
                Logger.Instance.WriteDebug(TraceSourceType.Handler, string.Format("Waits for {0} sec. to get as many Sharps as possible.", DelayUponSharpConnection.TotalSeconds) + " " + CurrentHost.AttachedHosts.Count());
                // The callback takes m_hostSyncRoot like the event handlers do, and a period of -1
                // ms makes the timer fire only once per due time.
                m_subscriptionTimer = new Timer(_ =>
                {
                    lock (m_hostSyncRoot)
                    {
                        Proxy.Subscribe(CurrentHost);
                    }
                }, null, DelayUponSharpConnection, TimeSpan.FromMilliseconds(-1));
            }
            else
            {
                m_subscriptionTimer.Change(AdditionnalDelayUponSharpConnection, TimeSpan.FromMilliseconds(-1));
                Logger.Instance.WriteDebug(TraceSourceType.Handler, string.Format("Waits {0} more seconds.", AdditionnalDelayUponSharpConnection.TotalSeconds) + " " + CurrentHost.AttachedHosts.Count());
            }
        }

        private void PostProcessOperation(bool isUpdate, UpdateResult updateResult)
        {
            // Host lock first, then m_isUpdatingSyncRoot inside EnableUpdateProcessing, the same
            // order as in OnPairingServiceChanged.
            lock (m_hostSyncRoot)
            {
                try
                {
                    // UpdateHost runs first so that results and notifications see the host with
                    // postponed applications applied.
                    UpdateHost();
                    ProcessResult(isUpdate, updateResult);
                    NotifyPatrollerAndRole();
                    NotifyHostChange();
                }
                finally
                {
                    // In finally, so a failure while refreshing or notifying still re-attaches the
                    // accept/reject handlers and re-enables processing.
                    EnableUpdateProcessing();
                }
            }

            // Checked after processing is re-enabled, so a goodbye that was ignored during the
            // operation is handled now.
            if (CurrentHost.MainApplication.IsRunning() == false)
            {
                HandleGoodbye();
            }
        }

        private void ProcessResult(bool isUpdate, UpdateResult updateResult)
        {
            // A null result only skips notifications; the caller still refreshes the host and
            // re-enables processing.
            if (updateResult == null)
            {
                return;
            }

            foreach (TargetContext target in updateResult.Targets)
            {
                // Example: a successful rollback target is reported as RolledBack, a successful
                // update target as Updated, and any failed target as UpdateFailure.
                Status successStatus = isUpdate ? Status.Updated : Status.RolledBack;

                // Each target's host is replaced by its refreshed instance before notifying, so
                // the provider sees host data from after the operation.
                target.Host = GetLatestHostInformation(target.Host);
                SendUpdateNotification(target, updateResult.GetResult(target), successStatus);
            }

            if (isUpdate)
            {
                ProcessResult(updateResult);
            }
            else
            {
                // If a rollback was done on a patroller, target locating is skipped since patroller do not know updates. That's why Results never contains always a valid Update
                // and NotifyUpdateAvailability would produce a Client to silently fail
                m_applicationServiceClient.NotifyUpdateResult(updateResult.Targets);
            }
        }

        /// <summary>
        /// Processes the specified update result.
        /// </summary>
        /// <param name="updateResult">The update result.</param>
        private void ProcessResult(UpdateResult updateResult)
        {
            // If the update is null, it was a rollback so we need to send the result back to the client REGARDLESS of RequirePermission
            // If RequirePermission is false, do not notify availability - the update was installed silently.
            if (updateResult.Update == null || updateResult.Update.Scope.RequirePermission)
            {
                // Example: a silent update (RequirePermission false) that fails on one host sends
                // neither a result nor availability, while a permission update that fails sends
                // both.
                m_applicationServiceClient.NotifyUpdateResult(updateResult.Targets);
            }

            if (updateResult.IsCompleteSuccess())
            {
                // Only a complete success discards the update context; after a partial failure the
                // update stays, and it is offered again if it requires permission.
                DiscardUpdateContext(updateResult.Update.Id);
            }
            else
            {
                // Notify with list of available updates only if request permission or if a rollback was done since updateResult.Update is NULL
                if (updateResult.Update == null || updateResult.Update.Scope.RequirePermission)
                {
                    m_applicationServiceClient.NotifyUpdateAvailability(updateResult.Update);
                }
            }
        }

        /// <summary>
        /// This method sends an update notification to the updater provider regarding the target's status after an update.
        /// </summary>
        /// <param name="target">The host.</param>
        /// <param name="result">The result.</param>
        /// <param name="successStatus">Indicates what status to set if the operation succeeded.</param>
        private void SendUpdateNotification(TargetContext target, Result result, Status successStatus)
        {
            // Targets without a manifest send no provider notification, but their result still
            // reaches the client through NotifyUpdateResult.
            if (target.Manifest == null)
            {
                return;
            }

            var notification = new ProviderStatusNotification
            {
                Host = target.Host,
                Status = result.Succeeded ? successStatus : Status.UpdateFailure,
                Failure = result.Failure,
                ManifestMetadata = target.Manifest.Metadata
            };
            Proxy.Send(notification);
        }

        private void UpdateHost()
        {
            // Postponed greetings are applied and then cleared first, so a later UpdateHost does
            // not apply them again.
            CurrentHost.ReplaceApplications(m_patrollerUpdateController.PostponedApplications);
            m_patrollerUpdateController.ClearPostponedGreetings();
            CurrentHost.UpdateLatestPackageInstalled();
            // The attached hosts' applications are refreshed last, from the pairing service.
            CurrentHost.UpdateAttachedHostsApplications(m_pairingService);
        }

        private void UpdateHostAndNotifyPatroller()
        {
            UpdateHost();
            // Announces the refreshed host as connected; callers then resubscribe the proxy or
            // pair as needed.
            m_applicationServiceClient.NotifyHostConnectivity(CurrentHost, true);
        }

        #endregion
    }
}
