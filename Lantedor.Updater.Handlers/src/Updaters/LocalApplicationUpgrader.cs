/*
 * Implements IUpdater for upgrading the local application by handing the work to a
 * DeployerLauncher. Update runs one upgrade synchronously for the first target. It resolves the
 * cache folder, saves a new transcript if one is created, then starts and waits on the launcher.
 * FindExistingUpgrade reports either a resumed upgrade or a completion marked with
 * NoUpgradeOngoingGuid. Completed events from the launcher are passed on unchanged to this class's
 * own Completed subscribers.
 */
using System;
using System.Linq;
using Lantedor.Updater.Handlers.Deployer;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Services;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Updaters
{
    internal sealed class LocalApplicationUpgrader : IUpdater
    {
        /// <summary>
        /// A fixed request id sent with Completed when no existing upgrade is found. Handlers can
        /// use it to tell that case apart from the completion of a real upgrade.
        /// </summary>
        public static readonly Guid NoUpgradeOngoingGuid = new Guid("00000000-0000-0000-0000-000000000001");

        private readonly ICacheLocator m_cacheLocator;
        private readonly DeployerLauncher m_deployerLauncher;
        private bool m_disposed;

        public LocalApplicationUpgrader(IProxy proxy, ICacheLocator cacheLocator)
        {
            m_cacheLocator = cacheLocator;
            // This instance creates the launcher and therefore owns it; Dispose unsubscribes from
            // it and disposes it.
            m_deployerLauncher = new DeployerLauncher(proxy, cacheLocator);
            m_deployerLauncher.UpgradeCompleted += OnDeployerLauncherUpgradeCompleted;
        }

        #region IUpdater Members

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

            // The flag makes repeated Dispose calls harmless; the launcher is released only once.
            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            m_deployerLauncher.UpgradeCompleted -= OnDeployerLauncherUpgradeCompleted;
            m_deployerLauncher.Dispose();
        }

        private void OnDeployerLauncherUpgradeCompleted(object sender, UpgradeStatusChangedEventArgs e)
        {
            RaiseUpgradeCompleted(e);
        }

        #region IUpdater Members

        public bool IsLocalUpgradeOngoing { get; private set; }

        public void FindExistingUpgrade()
        {
            // The flag is set before any event is raised, so Completed or Resumed handlers can
            // read it.
            IsLocalUpgradeOngoing = m_deployerLauncher.FindExistingUpgrade();

            if (!IsLocalUpgradeOngoing)
            {
                // Raising Completed here lets listeners waiting on an upgrade finish even when
                // nothing was in progress.
                RaiseUpgradeCompleted(new UpgradeStatusChangedEventArgs
                                          {
                                              UpgradeStatus = UpgradeStatus.Completed,
                                              RequestId = NoUpgradeOngoingGuid
                                          });
                
            }
            else
            {
                RaiseUpgradeResumed();
            }
        }

        public void HandleApplicationReconnection(Application application)
        {
        }

        public UpdateResult Rollback(System.Collections.Generic.IList<TargetContext> targets)
        {
            // Both Rollback overloads always throw.
            throw new NotSupportedException("Rollback of an upgrade is not supported yet.");
        }

        public Result Rollback(TargetContext target)
        {
            throw new NotSupportedException("Rollback of an upgrade is not supported yet.");
        }

        public Result Update(TargetContext target, object state = null)
        {
            // The single-target overload wraps the target in a one-element list with no Update,
            // then extracts that target's result.
            UpdateResult updateResult = Update(null, new[] {target}, state);
            return updateResult.GetResult(target);
        }

        public UpdateResult Update(Update update, System.Collections.Generic.IList<TargetContext> targets, object state = null)
        {
            // Assume that there is only one target
            TargetContext localUpgradeRequest = targets.First();
            // Only the first target is upgraded and only its Result is set; any other targets are
            // returned unchanged. An empty list makes First throw InvalidOperationException.
            localUpgradeRequest.Result = UpgradeLocalApplication(localUpgradeRequest, state);

            return new UpdateResult {Targets = targets, Update = update};
        }

        #endregion

        #endregion

        private void RaiseUpgradeCompleted(UpgradeStatusChangedEventArgs e)
        {
            var handler = Completed;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void RaiseUpgradeResumed()
        {
            var handler = Resumed;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        private Result UpgradeLocalApplication(TargetContext targetContext, object state)
        {
            Host host = targetContext.Host;
            Manifest manifest = targetContext.Manifest;
            // The cached files for the manifest's application type and version are passed to the
            // deployer as the upgrade source.
            string cachedFolderPath = m_cacheLocator.GetPath(manifest.Metadata.ApplicationType,
                                                      manifest.Metadata.ApplicationVersion);

            Application mainApplication = host.MainApplication;
            Transcript transcript = TranscriptManager.CreateNew(mainApplication, manifest.Metadata);
            // A transcript is saved for the main application only when TranscriptManager returns
            // one; the upgrade proceeds either way.
            if (transcript != null)
            {
                TranscriptManager.Save(transcript, mainApplication);
            }

            // No callback is given because EndUpgrade is called right away and blocks until the
            // upgrade returns its Result; the AsyncResult is disposed afterwards.
            using (AsyncResult localUpgradeAsyncResult = m_deployerLauncher.BeginUpgrade(host,
                                                                                         manifest,
                                                                                         cachedFolderPath,
                                                                                         null,
                                                                                         state))
            {
                return m_deployerLauncher.EndUpgrade(localUpgradeAsyncResult);
            }
        }

        #region Events

        public event EventHandler<UpgradeStatusChangedEventArgs> Completed;
        public event EventHandler<EventArgs> Resumed;

        #endregion
    }
}
