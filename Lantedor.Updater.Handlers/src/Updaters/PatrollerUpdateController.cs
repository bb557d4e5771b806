/*
 * Updates the applications of a patroller and of the mobile Sharps paired with it: a hotfix is
 * applied locally (LocalApplicationHotfixer) to the patroller's own targets and remotely
 * (RemoteApplicationUpdater) to the Sharps; an upgrade (release) is run by the
 * RemoteAndLocalApplicationUpgrader, whose local end is raised as UpdateCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Updaters
{
    internal sealed class PatrollerUpdateController : BackgroundUpdateController
    {
        private readonly LocalApplicationHotfixer m_localHotfixer;
        private readonly RemoteApplicationUpdater m_remoteUpdater;
        private readonly RemoteAndLocalApplicationUpgrader m_upgrader;

        public PatrollerUpdateController(ApplicationServiceClient applicationServiceClient, IProxy proxy, ICacheLocator cacheLocator, PairingService pairingService)
        {
            m_localHotfixer = new LocalApplicationHotfixer(cacheLocator, proxy);
            m_remoteUpdater = new RemoteApplicationUpdater(applicationServiceClient, proxy, pairingService);
            m_upgrader = new RemoteAndLocalApplicationUpgrader(HostType.Patroller, applicationServiceClient, proxy, pairingService, cacheLocator);
            m_upgrader.Completed += OnUpgraderCompleted;
            m_upgrader.Resumed += OnUpgraderResumed;
        }

        public override IAsyncResult BeginRollback(IList<TargetContext> targets, ApplicationType applicationType, AsyncCallback asyncCallback, object state)
        {
            return Run(() => Split(targets, m_localHotfixer.Rollback, m_remoteUpdater.Rollback), asyncCallback, state);
        }

        public override IAsyncResult BeginUpdate(Update update, IList<TargetContext> targets, AsyncCallback asyncCallback, object state)
        {
            if (update.UpdateType == UpdateType.Release)
            {
                return Run(() => m_upgrader.Update(update, targets), asyncCallback, state);
            }

            return Run(() =>
            {
                var result = Split(targets, t => m_localHotfixer.Update(update, t), t => m_remoteUpdater.Update(update, t));
                result.Update = update;
                return result;
            }, asyncCallback, state);
        }

        /// <summary>The patroller itself is being upgraded by the deployer.</summary>
        public bool IsLocalUpgrade
        {
            get { return m_upgrader.IsLocalUpgradeOngoing; }
        }

        public void FindExistingUpgrade()
        {
            m_upgrader.FindExistingUpgrade();
        }

        /// <summary>
        /// The greetings of an application that reconnects during an update are kept for after it,
        /// and handed to the updaters, which wait for the restarted application to greet.
        /// </summary>
        public override void PostponeGreetings(Application application, Application[] additionalApplications)
        {
            base.PostponeGreetings(application, additionalApplications);
            m_localHotfixer.HandleApplicationReconnection(application);
            m_upgrader.HandleApplicationReconnection(application);
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed && disposing)
            {
                m_upgrader.Completed -= OnUpgraderCompleted;
                m_upgrader.Resumed -= OnUpgraderResumed;
                m_upgrader.Dispose();
                m_remoteUpdater.Dispose();
                m_localHotfixer.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>The patroller's own targets go to the local operation, the Sharps' to the remote one.</summary>
        private static UpdateResult Split(IList<TargetContext> targets, Func<IList<TargetContext>, UpdateResult> local, Func<IList<TargetContext>, UpdateResult> remote)
        {
            var result = new UpdateResult();
            var localTargets = targets.Where(t => t.Host.Type == HostType.Patroller).ToList();
            var remoteTargets = targets.Where(t => t.Host.Type != HostType.Patroller).ToList();
            if (localTargets.Count > 0)
            {
                result.Merge(local(localTargets));
            }

            if (remoteTargets.Count > 0)
            {
                result.Merge(remote(remoteTargets));
            }

            return result;
        }
    }
}
