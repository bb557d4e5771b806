/*
 * Runs an upgrade through Lantedor.Deployer.exe: the package's deployer (or the manifest's
 * alternate deployer) is started from the cached package folder with the installation path, the
 * status file the UpgradeStatusMonitor watches, the log file, the deployment type and, for an
 * application that is not a service, the process to stop. Only one upgrade runs at a time.
 * UpgradeCompleted is raised when the monitor reads the end of the upgrade in the status file, and
 * the result (Installed, or Error) is sent to the provider, kept until the proxy connects when the
 * status file is read by the restarted service.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Threading;
using static Lantedor.Updater.Shared.Constants;

namespace Lantedor.Updater.Handlers.Deployer
{
    internal sealed class DeployerLauncher : IDisposable
    {
        private readonly IProxy m_proxy;
        private readonly UpgradeStatusMonitor m_upgradeStatusMonitor;
        private bool m_disposed;

        public DeployerLauncher(IProxy proxy, ICacheLocator cacheLocator)
        {
            m_proxy = proxy;
            m_upgradeStatusMonitor = new UpgradeStatusMonitor(cacheLocator);
            m_upgradeStatusMonitor.StatusChanged += OnUpgradeStatusMonitorStatusChanged;
        }

        public event EventHandler<UpgradeStatusChangedEventArgs> UpgradeCompleted;

        /// <summary>
        /// Starts the deployer; the returned AsyncResult is complete once it has started (or failed to).
        /// </summary>
        public AsyncResult BeginUpgrade(Host host, Manifest manifest, string cachedFolderPath, AsyncCallback callback, object state)
        {
            var asyncResult = new UpgradeAsyncResult(callback, state);
            try
            {
                if (m_upgradeStatusMonitor.IsUpgrading)
                {
                    asyncResult.Result = new Result { ResultState = Result.State.Error, Failure = Failure.UpgradeAlreadyOngoing };
                    return asyncResult;
                }

                var application = host.GetApplication(manifest) ?? host.MainApplication;
                var deployerName = string.IsNullOrEmpty(manifest.Metadata.AlternateDeployerForUpgrade) ? DeployerExecutable : manifest.Metadata.AlternateDeployerForUpgrade;
                var deployerPath = Path.Combine(cachedFolderPath, deployerName);
                if (!File.Exists(deployerPath))
                {
                    asyncResult.Result = new Result { ResultState = Result.State.Error, Failure = Failure.MissingDeployerFile };
                    return asyncResult;
                }

                var statusFile = m_upgradeStatusMonitor.StartUpgrade(host, manifest, Guid.NewGuid());
                var arguments = string.Format("{0}\"{1}\" {2}\"{3}\" {4}{5} {6}{7}",
                    DeployerParameters.InstallationPathSwitch, application.InstallationPath,
                    DeployerParameters.StatusFilePathSwitch, statusFile,
                    DeployerParameters.LoggerFileSwitch, DeployerParameters.DeployerLogFile,
                    DeployerParameters.ApplicationTypeSwitch, manifest.Metadata.ApplicationType);
                if (!application.RunAsService && application.ProcessId > 0)
                {
                    arguments += " " + DeployerParameters.KillSwitch + application.ProcessId.ToString(CultureInfo.InvariantCulture);
                }

                Logger.Instance.WriteInfo(TraceSourceType.Updater, string.Format("Starting the deployer '{0}' {1}", deployerPath, arguments));
                Process.Start(new ProcessStartInfo(deployerPath, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cachedFolderPath });
                asyncResult.Result = Result.BuildSuccess();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.Updater, "Unable to start the deployer: " + e.Message);
                m_upgradeStatusMonitor.CancelUpgrade(host);
                asyncResult.Result = new Result { ResultState = Result.State.Error, Failure = Failure.UpgradeFailed };
            }
            finally
            {
                asyncResult.Complete();
            }

            return asyncResult;
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            m_upgradeStatusMonitor.StatusChanged -= OnUpgradeStatusMonitorStatusChanged;
            m_upgradeStatusMonitor.Dispose();
        }

        public Result EndUpgrade(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
            return ((UpgradeAsyncResult)asyncResult).Result;
        }

        /// <summary>An upgrade left running (its status file still says busy) is monitored again.</summary>
        public bool FindExistingUpgrade()
        {
            return m_upgradeStatusMonitor.LookForExistingUpgrade();
        }

        private void OnUpgradeStatusMonitorStatusChanged(object sender, UpgradeStatusChangedEventArgs e)
        {
            var completed = e.UpgradeStatus == UpgradeStatus.Completed;
            m_proxy.Send(new ProviderStatusNotification
            {
                Host = e.Host,
                ManifestMetadata = e.Metadata,
                Status = completed ? Status.Installed : Status.Error,
                Failure = completed ? Failure.None : Failure.UpgradeFailed
            });

            var upgradeCompleted = UpgradeCompleted;
            if (upgradeCompleted != null)
            {
                upgradeCompleted(this, e);
            }
        }

        private sealed class UpgradeAsyncResult : AsyncResult
        {
            public UpgradeAsyncResult(AsyncCallback callback, object state) : base(callback, state)
            {
            }

            public Result Result { get; set; }
        }
    }
}
