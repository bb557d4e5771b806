/*
 * Static helpers that turn updater objects into readable log text and send it to the shared
 * Logger. BuildHostApplicationsDetails walks a host and its directly attached hosts, handing each
 * application list to LogApplications, which calls BuildDescriptionLog to append a type-specific
 * block of aligned label = value lines. LogHostApplicationsDetails and LogSubscription reuse that
 * text under different trace sources, while LogStatusNotification and LogUpdateReadyForTargets
 * format messages from provider notifications and updates. The only state is a StringBuilder
 * passed from call to call; nothing is kept between calls.
 */
using System.Collections.Generic;
using System.Text;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Communication.DataContracts.Notifications;
using Lantedor.Updater.Shared.Enumerations;
using System;

namespace Lantedor.Updater.Shared.Diagnostics
{
    public static class LogHelper
    {
        /// <summary>
        /// Returns the builder rather than a string so callers can log it or embed it; the text
        /// starts with a newline, then one header per host followed by its application blocks.
        /// </summary>
        public static StringBuilder BuildHostApplicationsDetails(Host host)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(System.Environment.NewLine);
            // Header such as "---------------- [T N] ----------------" where T and N are the
            // host's Type and Name.
            sb.AppendLine(string.Format("---------------- [{0} {1}] ----------------", host.Type, host.Name));
            LogApplications(host.Applications, sb);
            // Only directly attached hosts are listed; hosts attached to a sub host are not
            // visited, since there is no recursion.
            foreach (var subHost in host.AttachedHosts)
            {
                sb.Append(System.Environment.NewLine);
                sb.AppendLine(string.Format("---------------- [{0} {1}] ----------------", subHost.Type, subHost.Name));
                LogApplications(subHost.Applications, sb);
            }

            return sb;
        }

        /// <summary>
        /// Log to Updater Service Source: List all applications on the specified host.
        /// </summary>
        /// <param name="host">Host to list.</param>
        public static void LogHostApplicationsDetails(Host host)
        {
            var sb = BuildHostApplicationsDetails(host);
            Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, sb.ToString());
        }

        /// <summary>
        /// Log to Updater Service Source: The status of a Provider for a package (version).
        /// </summary>
        /// <param name="notification">Status notification from a Provider.</param>
        public static void LogStatusNotification(ProviderStatusNotification notification)
        {
            if (notification == null)
            {
                return;
            }

            // While installing, only print the status when the progress is the NullProgress.
            if (notification.Status == Status.Installing && notification.Progress.GetType() != typeof(NullProgress))
            {
                // Per-step progress reported while installing, such as copy, revert or service
                // steps, adds no line here.
                return;
            }

            // One line per notification, e.g. "[T N] Status of U P: Error [F]" where the failure
            // in brackets follows only for Error; any other status prints just its name.
            Logger.Instance.WriteInfo(TraceSourceType.UpdaterService, string.Format("[{0} {1}] Status of {2} {3}: {4}",
                                                                                    notification.Host.Type,
                                                                                    notification.Host.Name,
                                                                                    notification.ManifestMetadata.UpdateType,
                                                                                    notification.ManifestMetadata.PackageName,
                                                                                    notification.Status == Status.Error
                                                                                        ? string.Format("{0} [{1}]", notification.Status, notification.Failure)
                                                                                        : notification.Status.ToString()));
        }

        /// <summary>
        /// Log to Updater Service Source: List all targeted hosts which will receive the update, reaching the point where the user is ask if he wants to install it.
        /// </summary>
        /// <param name="update">Update to list.</param>
        public static void LogUpdateReadyForTargets(Update update)
        {
            // Collects one line per target that has not yet succeeded; each line begins with a
            // newline so the block follows the header written below.
            StringBuilder sb = new StringBuilder();

            foreach (TargetContext target in update.UnsuccessfulTargets)
            {
                Application application = target.Host.GetApplication(update.ApplicationType);
                string version = application.Version;
                // A non-empty last package is added after the version, e.g. version 1.2 with
                // package P prints "1.2 [P]".
                if (!application.LatestPackageInstalled.IsEmpty)
                {
                    version += " [" + application.LatestPackageInstalled.PackageName + "]";
                }
                sb.AppendLine();
                sb.Append(string.Format(" {0} {1} {2} will receive {3} {4}", target.Host.Type, target.Host.Name, version, target.Manifest.Metadata.UpdateType, target.Manifest.Metadata.PackageName));
            }

            // Placeholders are ordered {3}, {0}, {1}, {2}: the newline comes first, then the
            // header, then the target lines; written at debug level without a trace source, unlike
            // the other methods.
            Logger.Instance.WriteDebug(string.Format("{3}>>> {0} for {1} is ready to be installed <<< {2}", update.Scope.UpdateType, update.Scope.ApplicationType, sb, System.Environment.NewLine));
        }

        /// <summary>
        /// Log to Provider Source: List all applications on the specified host.
        /// </summary>
        /// <param name="host">Host to list.</param>
        public static void LogSubscription(Host host)
        {
            // The returned StringBuilder is formatted through its ToString, so the subscription
            // banner is followed by the same host text that LogHostApplicationsDetails writes, but
            // under the Provider source.
            Logger.Instance.WriteInfo(TraceSourceType.Provider, String.Format(" ****** Subscription received ******{0}{1}", System.Environment.NewLine, BuildHostApplicationsDetails(host)));
        }

        /// <summary>
        /// Appends one block for the application: a banner line, then label = value lines whose
        /// fields depend on the concrete type.
        /// </summary>
        private static void BuildDescriptionLog(Application application, StringBuilder logMsg)
        {
            String version;
            // Null and empty package metadata are both treated as no package, so only the bare
            // version is shown.
            if (application.LatestPackageInstalled == null || application.LatestPackageInstalled.IsEmpty)
            {
                version = string.Format("{0}", application.Version);
            }
            else
            {
                version = string.Format("{0} [{1}]", application.Version, application.LatestPackageInstalled.PackageName);
            }

            // Type tests run in this order and the first match wins; an application of none of
            // these types adds nothing to the log.
            if (application is PatrollerApplication)
            {
                var pAppli = application as PatrollerApplication;

                logMsg.AppendLine("** Patroller has been connected **");
                // {0,-24} left-aligns the label in 24 characters, so " Id" gets 21 trailing spaces
                // and every = sign lines up.
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Id", pAppli.Id));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " InstallationPath", pAppli.InstallationPath));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " CommandLine", pAppli.CommandLine));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " ProcessId", pAppli.ProcessId));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " RoleEndPoint", pAppli.SecurityCenterEndPoint));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Version", version));

                // Numbered from 1 for display while indexing from 0: two addresses produce " Sharp
                // #1" for element 0 and " Sharp #2" for element 1; an empty list adds no lines.
                for (int i = 1; i <= pAppli.SharpsAddresses.Count; i++)
                {
                    logMsg.AppendLine(string.Format("{0,-24} = {1}", string.Format(" Sharp #{0}", i), pAppli.SharpsAddresses[i - 1]));
                }
            }
            else if (application is PlateReaderApplication)
            {
                var pAppli = application as PlateReaderApplication;

                logMsg.AppendLine("** Plate Reader Server has been connected (Mobile Sharp) **");
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " InstallationPath", pAppli.InstallationPath));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " CommandLine", pAppli.CommandLine));
                // An application run as a service lists its service dependencies instead of a
                // process id.
                logMsg.AppendLine(pAppli.RunAsService
                                      ? string.Format("{0,-24} = {1}", " Dependencies", pAppli.ServicesDependencies)
                                      : string.Format("{0,-24} = {1}", " ProcessId", pAppli.ProcessId));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Version", version));
            }
            else if (application is PlateReaderSecurityCenterApplication)
            {
                var pAppli = application as PlateReaderSecurityCenterApplication;

                logMsg.AppendLine("** Plate Reader Server has been connected (Fixed Sharp) **");
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " InstallationPath", pAppli.InstallationPath));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " CommandLine", pAppli.CommandLine));
                logMsg.AppendLine(pAppli.RunAsService
                                      ? string.Format("{0,-24} = {1}", " Dependencies", pAppli.ServicesDependencies)
                                      : string.Format("{0,-24} = {1}", " ProcessId", pAppli.ProcessId));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Version", version));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " RoleEndPoint", pAppli.SecurityCenterEndPoint));
            }
            else if (application is UpdaterServiceApplication)
            {
                var pAppli = application as UpdaterServiceApplication;

                logMsg.AppendLine("** Updater Service has been connected **");
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " InstallationPath", pAppli.InstallationPath));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " CommandLine", pAppli.CommandLine));
                logMsg.AppendLine(pAppli.RunAsService
                                      ? string.Format("{0,-24} = {1}", " Dependencies", pAppli.ServicesDependencies)
                                      : string.Format("{0,-24} = {1}", " ProcessId", pAppli.ProcessId));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Version", version));
            }
            else if (application is SharpFirmwareApplication)
            {
                var pAppli = application as SharpFirmwareApplication;

                logMsg.AppendLine("** Sharp Firmware has been connected **");
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " InstallationPath", pAppli.InstallationPath));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " CommandLine", pAppli.CommandLine));
                logMsg.AppendLine(pAppli.RunAsService
                                      ? string.Format("{0,-24} = {1}", " Dependencies", pAppli.ServicesDependencies)
                                      : string.Format("{0,-24} = {1}", " ProcessId", pAppli.ProcessId));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Version", version));
            }
            else if (application is SharpOSApplication)
            {
                var pAppli = application as SharpOSApplication;

                logMsg.AppendLine("** Plate Reader Server has been connected (Fixed Sharp) **");
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " InstallationPath", pAppli.InstallationPath));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " CommandLine", pAppli.CommandLine));
                // No RunAsService line here; only path, command line, version and endpoint are
                // listed.
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " Version", version));
                logMsg.AppendLine(string.Format("{0,-24} = {1}", " RoleEndPoint", pAppli.SecurityCenterEndPoint));
            }
        }

        /// <summary>
        /// Runs BuildDescriptionLog for each application in sequence, so blocks appear in the
        /// enumeration order of the host's list.
        /// </summary>
        private static void LogApplications(IEnumerable<Application> applications, StringBuilder logMsg)
        {
            foreach (Application application in applications)
            {
                BuildDescriptionLog(application, logMsg);
            }
        }
    }
}
