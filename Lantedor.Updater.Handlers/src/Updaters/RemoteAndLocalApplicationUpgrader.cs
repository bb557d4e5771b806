/*
 * Upgrades an application on several targets at once by splitting them between a remote updater
 * and a local upgrader. Targets whose host type matches the local host type go to the local
 * upgrader, and all other targets go to the remote updater. The two partial results are merged
 * into one UpdateResult. The ongoing-upgrade flag, FindExistingUpgrade and the Completed and
 * Resumed events are all forwarded to the local upgrader. Single-target updates and both rollbacks
 * throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Deployer;

namespace Lantedor.Updater.Handlers.Updaters
{
    internal sealed class RemoteAndLocalApplicationUpgrader : IUpdater
    {
        /// <summary>
        /// Decides routing in Update: a target equal to this type is handled locally, and any other
        /// type is handled remotely.
        /// </summary>
        private readonly HostType m_localHostType;
        private readonly LocalApplicationUpgrader m_localUpgrader;
        private readonly RemoteApplicationUpdater m_remoteUpdater;
        private bool m_disposed;

        public bool IsLocalUpgradeOngoing
        {
            get { return m_localUpgrader.IsLocalUpgradeOngoing; }
        }

        /// <summary>
        /// Handlers attach straight to the local upgrader's event, so only local upgrades raise it
        /// through this class.
        /// </summary>
        public event EventHandler<UpgradeStatusChangedEventArgs> Completed
        {
            add { m_localUpgrader.Completed += value; }
            remove { m_localUpgrader.Completed -= value; }
        }
        public event EventHandler<EventArgs> Resumed
        {
            add { m_localUpgrader.Resumed += value; }
            remove { m_localUpgrader.Resumed -= value; }
        }

        public RemoteAndLocalApplicationUpgrader(HostType localHostType, ApplicationServiceClient applicationServiceClient, IProxy proxy, PairingService pairingService, ICacheLocator cacheLocator)
        {
            m_localHostType = localHostType;
            m_remoteUpdater = new RemoteApplicationUpdater(applicationServiceClient, proxy, pairingService);
            m_localUpgrader = new LocalApplicationUpgrader(proxy, cacheLocator);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The m_disposed flag makes a second call a no-op, so each inner updater is disposed at
        /// most once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_disposed) 
                return;

            m_disposed = true;

            if (!disposing) 
                return;

            m_localUpgrader.Dispose();
            m_remoteUpdater.Dispose();
        }

        public void FindExistingUpgrade()
        {
            m_localUpgrader.FindExistingUpgrade();
        }

        public void HandleApplicationReconnection(Application application)
        {
        }

        public UpdateResult Rollback(IList<TargetContext> targets)
        {
            throw new NotSupportedException();
        }

        public Result Rollback(TargetContext target)
        {
            throw new NotSupportedException();
        }

        public Result Update(TargetContext target, object state = null)
        {
            throw new NotSupportedException();
        }

        public UpdateResult Update(Update update, IList<TargetContext> targets, object state = null)
        {
            // Each target lands in exactly one list. With local type X and targets of types X, Y
            // and Y, the remote list gets 2 targets and the local list gets 1.
            var remoteUpdateTargets = targets.Where(t => t.Host.Type != m_localHostType).ToList();
            var localUpdateTargets = targets.Where(t => t.Host.Type == m_localHostType).ToList();

            // Here we simply need to merge because of the conversion
            // from UpdateResult to Result in each case.
            var result = new UpdateResult
                { Update = update, Targets = targets };
            
            // Each side is called only when it has targets, and the remote side runs before the
            // local one. The merged result still lists every target passed in.
            if (remoteUpdateTargets.Count > 0)
            {
                result.Merge(m_remoteUpdater.Update(update, remoteUpdateTargets, state));
            }

            if (localUpdateTargets.Count > 0)
            {
                result.Merge(m_localUpgrader.Update(update, localUpdateTargets, state));
            }

            return result;
        }
    }
}
