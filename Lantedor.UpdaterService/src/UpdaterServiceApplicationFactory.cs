/*
 * Builds the UpdaterServiceApplication descriptor for this updater service. The version is the
 * upgrade version found under the installation path, or otherwise the executing assembly's file
 * version. The process id decides between a service-mode descriptor and one tied to a process.
 */
using System;

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater
{
    internal static class UpdaterServiceApplicationFactory
    {
        #region Methods

        public static UpdaterServiceApplication New(int processId)
        {
            string version = UpdateFile.FindUpgradeVersion(UpdaterServiceConfiguration.InstallationPath, ApplicationType.UpdaterService);
            if (string.IsNullOrEmpty(version))
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                var v = new Version(info.FileVersion);
                version = v.ToString(3);
            }

            // A value of -1 means running as a service, and ProcessId is left at its default. Any
            // other value is recorded with RunAsService set to false.
            if (processId == -1)
            {
                return new UpdaterServiceApplication()
                       {
                           CommandLine = string.Empty,
                           EnforceUserTokenCheck = false,
                           InstallationPath = UpdaterServiceConfiguration.InstallationPath,
                           Version = version,
                           RunAsService = true
                       };
            }

            return new UpdaterServiceApplication()
                   {
                       CommandLine = string.Empty,
                       EnforceUserTokenCheck = false,
                       InstallationPath = UpdaterServiceConfiguration.InstallationPath,
                       Version = version,
                       ProcessId = processId,
                       RunAsService = false
                   };
        }

        #endregion
    }
}
