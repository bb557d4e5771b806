/*
 * The web updater's workflow. Start installs, one after the other, each package found in the
 * cache (updater service, host, plate manager, installer) by running the Lantedor.Deployer.exe of
 * the package, which reports each of its steps back to /addevent; the deployer's status file
 * (OK/ERROR) gives each package's result. Before each run the redirector file is written, so that
 * an update interrupted by the updater service's own upgrade can be resumed. Clients read the new
 * events, the state, and must ping; with no ping within the inactivity timeout, and no update
 * running, the program ends, as it does when a client asks to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Assembly = System.Reflection.Assembly;
using SharedConstants = Lantedor.Updater.Shared.Constants;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Services;
using Lantedor.WebUpdater.DataContracts;
using Lantedor.WebUpdater.DataContracts.Events;
using Lantedor.WebUpdater.Services;

namespace Lantedor.WebUpdater.Workflows
{
    internal sealed class WebUpdaterWorkflow : IWebUpdaterWorkflow, IDisposable
    {
        private const string StatusFileName = "WebUpdater";

        private static readonly ApplicationType[] UpdatedApplications =
        {
            ApplicationType.UpdaterService,
            ApplicationType.HostWindows,
            ApplicationType.PlateManager,
            ApplicationType.FixedInstaller
        };

        private readonly string m_webUpdateUrl;
        private readonly object m_syncRoot = new object();
        private readonly List<EventInfo> m_newEvents = new List<EventInfo>();
        private readonly PingMonitor m_pingMonitor;
        private State m_state = State.Idle;

        public WebUpdaterWorkflow(string webUpdateUrl)
        {
            m_webUpdateUrl = webUpdateUrl.TrimEnd('/');
            m_pingMonitor = new PingMonitor();
            m_pingMonitor.Elapsed += OnPingMonitorElapsed;
        }

        public event EventHandler Completed;

        public State State
        {
            get { lock (m_syncRoot) { return m_state; } }
        }

        public void AddEvent(EventInfo eventInfo)
        {
            if (eventInfo == null)
            {
                return;
            }

            lock (m_syncRoot)
            {
                m_newEvents.RemoveAll(e => e.EventId == eventInfo.EventId);
                m_newEvents.Add(eventInfo);
            }
        }

        public void Dispose()
        {
            m_pingMonitor.Dispose();
        }

        public void ExitOnCompletion(bool fromPortal)
        {
            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "Exit requested" + (fromPortal ? " from the portal." : "."));
            RaiseCompleted();
        }

        /// <summary>
        /// The events added or changed since the last call.
        /// </summary>
        public List<EventInfo> GetEvents()
        {
            lock (m_syncRoot)
            {
                var events = m_newEvents.ToList();
                m_newEvents.Clear();
                return events;
            }
        }

        public void Ping()
        {
            m_pingMonitor.Touch();
        }

        /// <summary>
        /// Ends the update that the redirector file says was interrupted: its step's result is the
        /// deployer's status file.
        /// </summary>
        public void ResumeUpdate()
        {
            var resumeInfo = Redirector.GetResumeInfo(UpdaterServiceConfiguration.DataPath);
            if (resumeInfo == null)
            {
                return;
            }

            Redirector.DeleteResumeInfo(UpdaterServiceConfiguration.DataPath);
            lock (m_syncRoot)
            {
                m_state = State.Installing;
            }

            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, string.Format("Resuming the update of {0}: {1}", resumeInfo.Host, resumeInfo.Text));
            var success = ReadDeployerStatus(GetStatusFilePath());
            AddEvent(new EventInfo { EventId = resumeInfo.EventId, Text = resumeInfo.Text, Result = success ? OperationResult.Success : OperationResult.Failure });
            Complete(success);
        }

        public void StartUpdate(string host)
        {
            lock (m_syncRoot)
            {
                if (m_state == State.Installing)
                {
                    return;
                }

                m_state = State.Installing;
            }

            // The data path is read once: the deployer may replace the configuration that gives it.
            var dataPath = UpdaterServiceConfiguration.DataPath;
            var success = true;
            try
            {
                var finder = new ApplicationUpdaterFinder();
                foreach (var applicationType in UpdatedApplications)
                {
                    var updateInfo = finder.FindApplicationUpdate(dataPath, applicationType);
                    if (!updateInfo.IsValid())
                    {
                        continue;
                    }

                    if (!Deploy(host, dataPath, updateInfo))
                    {
                        success = false;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdater, "The update failed: " + e);
                success = false;
            }

            Redirector.DeleteResumeInfo(dataPath);
            Complete(success);
        }

        private static string GetStatusFilePath()
        {
            return GetStatusFilePath(UpdaterServiceConfiguration.DataPath);
        }

        private static string GetStatusFilePath(string dataPath)
        {
            return Path.Combine(dataPath, SharedConstants.UpgradeStatus.StatusFolder, StatusFileName + SharedConstants.UpgradeStatus.StatusExtension);
        }

        private static bool ReadDeployerStatus(string statusFile)
        {
            return File.Exists(statusFile) && File.ReadAllText(statusFile).Trim() == SharedConstants.DeployerStatusCodes.Completed;
        }

        private void Complete(bool success)
        {
            AddEvent(new EventInfo
            {
                EventId = Guid.NewGuid(),
                Text = success ? "The update completed successfully." : "The update failed.",
                Result = success ? OperationResult.Success : OperationResult.Failure,
                IsCompleted = true
            });

            lock (m_syncRoot)
            {
                m_state = State.Completed;
            }
        }

        /// <summary>
        /// Runs the package's deployer: an updater service package replaces the updater's files,
        /// any other is a SharpOS package installed in the folder that holds the updater's.
        /// </summary>
        private bool Deploy(string host, string basePath, UpdateInfo updateInfo)
        {
            var packageFolder = ApplicationUpdaterFinder.GetNoVersionFolder(basePath, updateInfo.Application);
            if (!File.Exists(Path.Combine(packageFolder, SharedConstants.DeployerExecutable)))
            {
                packageFolder = ApplicationUpdaterFinder.GetVersionFolder(basePath, updateInfo.Application, updateInfo.Version);
            }

            var isUpdaterService = updateInfo.Application == ApplicationType.UpdaterService;
            var installationPath = UpdaterServiceConfiguration.InstallationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!isUpdaterService)
            {
                installationPath = Path.GetDirectoryName(installationPath);
            }

            var statusFile = GetStatusFilePath(basePath);
            Directory.CreateDirectory(Path.GetDirectoryName(statusFile));
            if (File.Exists(statusFile))
            {
                File.Delete(statusFile);
            }

            var eventInfo = new EventInfo
            {
                EventId = Guid.NewGuid(),
                Text = string.Format("Installing {0} {1}", updateInfo.Application, updateInfo.Version),
                Result = OperationResult.InProgress
            };
            AddEvent(eventInfo);

            Redirector.SaveResumeInfo(basePath, new ResumeInfo
            {
                CommandLine = Assembly.GetEntryAssembly().Location,
                EventId = eventInfo.EventId,
                Host = host,
                Text = eventInfo.Text
            });

            var arguments = string.Format("{0}\"{1}\" {2}\"{3}\" {4}{5} {6}{7} {8}{9}",
                SharedConstants.DeployerParameters.InstallationPathSwitch, installationPath,
                SharedConstants.DeployerParameters.StatusFilePathSwitch, statusFile,
                SharedConstants.DeployerParameters.LoggerFileSwitch, SharedConstants.DeployerParameters.DeployerLogFile,
                SharedConstants.DeployerParameters.ApplicationTypeSwitch, isUpdaterService ? "UpdaterService" : "SharpOS",
                SharedConstants.DeployerParameters.UpdateFromWebSwitch, m_webUpdateUrl);
            Logger.Instance.WriteInfo(TraceSourceType.WebUpdater, "Running the deployer of " + packageFolder + " with " + arguments);

            var startInfo = new ProcessStartInfo(Path.Combine(packageFolder, SharedConstants.DeployerExecutable), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = packageFolder
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }

            var success = ReadDeployerStatus(statusFile);
            eventInfo = new EventInfo { EventId = eventInfo.EventId, Text = eventInfo.Text, Result = success ? OperationResult.Success : OperationResult.Failure };
            AddEvent(eventInfo);
            return success;
        }

        private void OnPingMonitorElapsed(object sender, EventArgs e)
        {
            if (State == State.Installing)
            {
                m_pingMonitor.Touch();
                return;
            }

            Logger.Instance.WriteWarning(TraceSourceType.WebUpdater, "No client has pinged the web updater in time.");
            RaiseCompleted();
        }

        private void RaiseCompleted()
        {
            var completed = Completed;
            if (completed != null)
            {
                completed(this, EventArgs.Empty);
            }
        }
    }
}
