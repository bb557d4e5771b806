/*
 * Updates the applications of a fixed Sharp: a hotfix is applied in place by the
 * LocalApplicationHotfixer (stop, copy with backup and transcript, restart; rollback from the
 * transcript), an upgrade (release) is run by the LocalApplicationUpgrader through the deployer,
 * whose end is raised as UpdateCompleted.
 */
using System;
using System.Collections.Generic;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Updaters
{
    internal sealed class FixedSharpUpdateController : BackgroundUpdateController
    {
        private readonly Host m_host;
        private readonly LocalApplicationHotfixer m_hotfixer;
        private readonly LocalApplicationUpgrader m_upgrader;

        public FixedSharpUpdateController(Host host, IProxy proxy, ICacheLocator cacheLocator)
        {
            m_host = host;
            m_hotfixer = new LocalApplicationHotfixer(cacheLocator, proxy);
            m_upgrader = new LocalApplicationUpgrader(proxy, cacheLocator);
            m_upgrader.Completed += OnUpgraderCompleted;
            m_upgrader.Resumed += OnUpgraderResumed;
        }

        public override IAsyncResult BeginRollback(IList<TargetContext> targets, ApplicationType applicationType, AsyncCallback asyncCallback, object state)
        {
            return Run(() => m_hotfixer.Rollback(targets), asyncCallback, state);
        }

        public override IAsyncResult BeginUpdate(Update update, IList<TargetContext> targets, AsyncCallback asyncCallback, object state)
        {
            IUpdater updater = update.UpdateType == UpdateType.Release ? (IUpdater)m_upgrader : m_hotfixer;
            return Run(() => updater.Update(update, targets), asyncCallback, state);
        }

        /// <summary>An upgrade or a hotfix left unfinished when the service stopped is taken up again.</summary>
        public void FindExistingUpdate()
        {
            m_upgrader.FindExistingUpgrade();
            m_hotfixer.FindExistingUpgrade();
        }

        /// <summary>
        /// The greetings of an application that reconnects during an update are kept for after it,
        /// and handed to the updaters, which wait for the restarted application to greet.
        /// </summary>
        public override void PostponeGreetings(Application application, Application[] additionalApplications)
        {
            base.PostponeGreetings(application, additionalApplications);
            m_hotfixer.HandleApplicationReconnection(application);
            m_upgrader.HandleApplicationReconnection(application);
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed && disposing)
            {
                m_upgrader.Completed -= OnUpgraderCompleted;
                m_upgrader.Resumed -= OnUpgraderResumed;
                m_upgrader.Dispose();
                m_hotfixer.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
