/*
 * Handles one host whose main client is a plate-reader server or SharpOS application, and routes
 * its updates through a FixedSharpUpdateController. Updates start from the dispatcher's
 * UpdateReady event through PerformUpdate, or from InjectUpdate, which blocks until the controller
 * calls back. Both mark the handler as updating and pause scope processing. While that flag is
 * set, goodbyes are ignored and greetings are postponed on the controller. When an update ends,
 * EndUpdateCallback or the controller's UpdateCompleted event refreshes the host, resubscribes it
 * with the provider and re-enables processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Lantedor.Updater.Handlers.Deployer;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Handlers.Updaters;
using Lantedor.Updater.Shared;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Runtime;
using Lantedor.Updater.Shared.Threading;

using UsaPlateReaderServer = Lantedor.Updater.Shared.Communication.DataContracts.PlateReaderSecurityCenterApplication;


namespace Lantedor.Updater.Handlers.HostHandlers
{
    internal sealed class FixedSharpHostHandler : ManifestHostHandler
    {
        #region Members
        private readonly FixedSharpUpdateController m_fixedSharpUpdateController;
        private readonly ProviderDownloadManager m_providerDownloadManager;
        private readonly object m_hostUpdateSyncRoot = new object();
        private readonly object m_isUpdatingSyncRoot = new object();
        /// <summary>
        /// Set from construction until the controller reports completion, and again while any
        /// update runs.
        /// </summary>
        private bool m_isUpdating;
        #endregion

        #region Constructor(s)
        public FixedSharpHostHandler(Host host, UpdaterServiceApplication updaterServiceApplication,
            ClientApplication application,
            IUpdaterCallback updaterCallback)
            : base(host, updaterServiceApplication, application, updaterCallback)
        {
            // Only these two application types are accepted; HandleGreetings repeats the same
            // check.
            if (!(application is UsaPlateReaderServer) && !(application is SharpOSApplication))
            {
                throw new ArgumentException("Client is expected to be an instance of FixedPlateReaderServer");
            }

            m_providerDownloadManager = new ProviderDownloadManager(Proxy);
            m_fixedSharpUpdateController = new FixedSharpUpdateController(host, Proxy, m_providerDownloadManager);

            // Starts in the updating state, which also builds the dispatcher through the base
            // class's lazy Dispatcher getter; since PerformUpdate and InjectUpdate refuse to start
            // while the flag is set, processing stays paused until the controller raises
            // UpdateCompleted.
            DisableUpdateProcessing(true);
            m_fixedSharpUpdateController.UpdateResumed += OnUpdateControllerUpdateResumed;
            m_fixedSharpUpdateController.UpdateCompleted += OnUpdateControllerUpdateCompleted;

            // The handlers are attached before this call, so events raised while an existing
            // update is found reach this object.
            m_fixedSharpUpdateController.FindExistingUpdate();

            ReadyEvent.Set();
        }
        #endregion

        #region Properties
        public override Type SupportedApplication
        {
            get { return typeof(ClientApplication); }
        }

        private bool IsUpdating
        {
            get { lock (m_isUpdatingSyncRoot) { return m_isUpdating; } }
        }
        #endregion

        #region Members - Private
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    m_fixedSharpUpdateController.UpdateResumed -= OnUpdateControllerUpdateResumed;
                    m_fixedSharpUpdateController.UpdateCompleted -= OnUpdateControllerUpdateCompleted;

                    lock (m_isUpdatingSyncRoot)
                    {
                        m_isUpdating = false;
                    }

                    // The constructor already built the dispatcher, so this getter returns that
                    // instance rather than creating a new one.
                    if (Dispatcher != null)
                    {
                        Dispatcher.UpdateReady -= OnDispatcherUpdateReady;
                    }

                    // Disposed before base.Dispose, which disposes the proxy that these two
                    // objects were given.
                    m_fixedSharpUpdateController.Dispose();
                    m_providerDownloadManager.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #region Event Handlers
        private void OnDispatcherUpdateReady(object sender, UpdateReadyEventArgs e)
        {
            Logger.Instance.WriteDebug(string.Format("Installing {0} for {1} automatically.",
                e.Update.Scope.UpdateType, e.Update.Scope.ApplicationType));
            // Passing false pauses scope processing without waiting for the current scope, unlike
            // the constructor and InjectUpdate.
            PerformUpdate(e.Update, false);
        }

        private void OnUpdateControllerUpdateCompleted(object sender, EventArgs e)
        {
            // Re-enabling first clears m_isUpdating, so the HandleGreetings call below connects
            // instead of postponing again.
            EnableUpdateProcessing();

            // Greetings postponed while an upgrade found at start-up ran: the provider is not connected
            // yet, so they are handled now (which connects to it and sends the upgrade's result).
            var postponed = m_fixedSharpUpdateController.PostponedApplications.ToList();
            // The first postponed application becomes the main one and the rest the additional
            // ones; for example [A, B, C] becomes HandleGreetings(A, [B, C]). Returning skips
            // UpdateHostAndNotifyProvider because HandleGreetings already subscribed the host.
            if (!Proxy.IsConnected && postponed.Count > 0)
            {
                HandleGreetings(postponed[0], postponed.Skip(1).ToArray());
                return;
            }

            UpdateHostAndNotifyProvider();
        }

        private void OnUpdateControllerUpdateResumed(object sender, EventArgs e)
        {
            // Marks the handler as updating and waits for the current scope, so goodbyes are
            // ignored and greetings postponed while the resumed update runs.
            DisableUpdateProcessing(true);
        }
        #endregion
        #endregion

        #region Members - Public
        /// <summary>
        ///     The client is notifying that it is about to close
        /// </summary>
        public override void HandleGoodbye()
        {
            // Skipping the base call keeps the proxy connected and the dispatcher's updates in
            // place; EndUpdateCallback calls this again after re-enabling processing if the main
            // application has stopped.
            if (IsUpdating)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Host,
                    "** Application disconnection handling has been ignored since an update is being applied.");
                return;
            }

            base.HandleGoodbye();
        }

        /// <summary>
        ///     Notifies the client that the server front has been connected to the update provider.
        /// </summary>
        /// <param name="application">The application making the call</param>
        /// <param name="additionalApplications">The other applications tied to the application</param>
        public override void HandleGreetings(Application application, Application[] additionalApplications)
        {
            if (!(application is UsaPlateReaderServer) && !(application is SharpOSApplication))
            {
                throw new ArgumentException(
                    "application must be of type PlateReaderSecurityCenterApplication or SharpOSApplication.");
            }

            // Postponing replaces any earlier postponed set, because PostponeGreetings clears the
            // list before adding; the set is read back when UpdateCompleted fires and by
            // UpdateHostAndNotifyProvider.
            if (IsUpdating)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Host,
                    "** Application connection handling has been postponed until the update is completed.");
                m_fixedSharpUpdateController.PostponeGreetings(application, additionalApplications);
                return;
            }

            // Shares this lock with UpdateHostAndNotifyProvider, so host changes and the provider
            // subscription never interleave.
            lock (m_hostUpdateSyncRoot)
            {
                base.HandleGreetings(application, additionalApplications);

                try
                {
                    Proxy.Connect();
                    Proxy.Subscribe(CurrentHost);
					LogHelper.LogHostApplicationsDetails(CurrentHost);
                }
                catch (ObjectDisposedException)
                {
                    // If ProviderProxy has been disposed between the if check for disposed and this function being called
                    // ObjectDisposedException will be thrown.
                    return;
                }
            }
        }

        public override Result InjectUpdate(Update update)
        {
            // Unlike PerformUpdate, which returns silently, a concurrent injection throws; the
            // flag is set and processing paused, waiting for the current scope, while the lock is
            // held.
            lock (m_isUpdatingSyncRoot)
            {
                if (m_isUpdating)
                {
                    throw new InvalidOperationException("An update is already being performed.");
                }

                DisableUpdateProcessing(true);
            }

            // Only targets on this host are updated; for example, targets on hosts A and B with
            // CurrentHost equal to A leave only A's context.
            var targetContexts = update.UnsuccessfulTargets.Where(c => CurrentHost.Equals(c.Host))
                .ToList();

            AsyncCallback callback = null;
            using (var updateCompletedEvent = new AutoResetEvent(false))
            {
                // callback is always null here, so the lambda is always built; it sets the event
                // in a finally block so the waiting thread is released even if EndUpdateCallback
                // throws.
                if (callback == null)
                {
                    callback = asyncResult =>
                    {
                        try
                        {
                            EndUpdateCallback(asyncResult);
                        }
                        finally
                        {
                            updateCompletedEvent.Set();
                        }
                    };
                }

                // BeginUpdate runs on a pool thread while this thread blocks on WaitOne until the
                // callback has run; the event is disposed only after the wait returns.
                ThreadPool.QueueUserWorkItem(
                    _ =>
                        m_fixedSharpUpdateController.BeginUpdate(update, targetContexts, callback,
                            m_fixedSharpUpdateController));

                updateCompletedEvent.WaitOne();
            }

            // With no target on this host the update still runs with an empty list, and the caller
            // gets a VersionMismatch error.
            if (!targetContexts.Any())
            {
                return new Result
                {
                    ResultState = Result.State.Error,
                    Failure = Failure.VersionMismatch
                };
            }

            // Otherwise the first matching target's Result is returned as it stands after the
            // callback.
            return targetContexts.First().Result;
        }

        /// <summary>
        /// Called once by the base class's lazy Dispatcher getter; the dispatcher shares this
        /// handler's proxy, host and callback, and its UpdateReady event starts automatic installs.
        /// </summary>
        protected override UpdateScopeDispatcher BuildManifestDispatcher()
        {
            var dispatcherContext = new HostHandlerContext
            {
                ServiceInstallationPath = UpdaterServiceApplication.InstallationPath,
                ProviderProxy = Proxy,
                Host = CurrentHost,
                UpdaterCallback = UpdaterCallback
            };

            var dispatcher = new UpdateScopeDispatcher(dispatcherContext);
            dispatcher.UpdateReady += OnDispatcherUpdateReady;

            return dispatcher;
        }
        #endregion

        #region Members
        /// <summary>
        /// Sets the flag without taking m_isUpdatingSyncRoot; PerformUpdate and InjectUpdate call
        /// it under that lock, the constructor and the UpdateResumed handler do not.
        /// </summary>
        private void DisableUpdateProcessing(bool waitForCurrentScopeToBeProcessed)
        {
            m_isUpdating = true;
            DisableProcessing(waitForCurrentScopeToBeProcessed);
        }

        /// <summary>
        /// Does nothing when the flag is already clear, so both completion paths may call it;
        /// EnableProcessing relies on the dispatcher the constructor built.
        /// </summary>
        private void EnableUpdateProcessing()
        {
            lock (m_isUpdatingSyncRoot)
            {
                if (!m_isUpdating)
                {
                    return;
                }

                m_isUpdating = false;

                EnableProcessing();
            }
        }

        /// <summary>
        /// AsyncState is the controller that PerformUpdate and InjectUpdate pass as state to
        /// BeginUpdate.
        /// </summary>
        private void EndUpdateCallback(IAsyncResult asyncResult)
        {
            try
            {
                if (Disposed)
                {
                    return;
                }

                var hostUpdateController = asyncResult.AsyncState as HostUpdateController;
                if (hostUpdateController == null)
                {
                    throw new ArgumentException("asyncResult.AsyncState should be an instance of ClientUpdater");
                }

                UpdateResult updateResult = hostUpdateController.EndUpdate(asyncResult);
                // A null result returns without re-enabling processing, so m_isUpdating stays
                // true.
                if (updateResult == null)
                {
                    return;
                }

                // The context is discarded and the host resubscribed before processing resumes,
                // and only after re-enabling can the HandleGoodbye below take effect instead of
                // being ignored.
                ProcessResult(updateResult);
                UpdateHostAndNotifyProvider();
                EnableUpdateProcessing();
                NotifyHostChange();

                // Force the host back to watching mode if this host isn't running anymore.
                // This is usually generated when the user has quit the server manually while an update
                // was being performed on it.
                if (!CurrentHost.MainApplication.IsRunning())
                {
                    HandleGoodbye();
                }
            }
            finally
            {
                // Disposed in every case, including the early returns above.
                var result = asyncResult as AsyncResult;
                if (result != null)
                {
                    result.Dispose();
                }
            }
        }

        /// <summary>
        ///     Notifies the client that it is about to be updated.
        /// </summary>
        /// <param name="update">Information about the update.</param>
        /// <param name="waitForCurrentScopeToBeProcessed">
        ///     If set to <see langword="true" /> this function will wait for the
        ///     current update scope to be processed before actually starting the update process.
        /// </param>
        private void PerformUpdate(Update update, bool waitForCurrentScopeToBeProcessed)
        {
            IList<TargetContext> targets;

            lock (m_isUpdatingSyncRoot)
            {
                if (m_isUpdating)
                {
                    return;
                }

                targets =
                    update.UnsuccessfulTargets.Where(c => CurrentHost.Equals(c.Host))
                        .ToList();

                DisableUpdateProcessing(waitForCurrentScopeToBeProcessed);

                // The flag check, the flag change and the start of the update happen as one step
                // under the lock.
                m_fixedSharpUpdateController.BeginUpdate(update, targets, EndUpdateCallback,
                    m_fixedSharpUpdateController);
            }
        }

        private void ProcessResult(UpdateResult updateResult)
        {
            // Only a complete success discards the update context from the dispatcher; partial or
            // failed results leave it there.
            if (updateResult.IsCompleteSuccess())
            {
                DiscardUpdateContext(updateResult.Update.Id);
            }
        }

        private void UpdateHostAndNotifyProvider()
        {
            lock (m_hostUpdateSyncRoot)
            {
                if (CurrentHost == null)
                {
                    Logger.Instance.WriteWarning(TraceSourceType.Host,
                        "Unable to update the host information because no host is actually connected.");
                    return;
                }

                // The clone keeps the state before the changes below for the comparison at the
                // end.
                var previousHost = (Host) CurrentHost.Clone();

                CurrentHost.ReplaceApplications(m_fixedSharpUpdateController.PostponedApplications);
                CurrentHost.UpdateLatestPackageInstalled();

                try
                {
                    Proxy.Subscribe(CurrentHost);
                }
                catch (ObjectDisposedException)
                {
                    // If ProviderProxy has been disposed between the if check for disposed and this function being called
                    // ObjectDisposedException will be thrown.
                    return;
                }

                // Host details are logged only when the comparer finds a difference; a disposed
                // proxy returns earlier and skips this.
                var hostComparer = new HostEqualityComparer();
                if (!hostComparer.Equals(previousHost, CurrentHost))
                {
                    LogHelper.LogHostApplicationsDetails(CurrentHost);
                }
            }
        }
        #endregion
    }
}
