/*
 * Base of every application the updater tracks on a host: where it is installed, how it is
 * started (a command line, or a service name when it runs as a service), its running process,
 * its version and the latest package installed. Each kind names its ApplicationType; a clone
 * copies every member and the latest package installed. UpgradeVersion takes the version from
 * the "<application>.version" file the deployer leaves in the installation folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Environment;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [KnownType(typeof(PatrollerApplication))]
    [KnownType(typeof(PlateReaderApplication))]
    [KnownType(typeof(PlateReaderSecurityCenterApplication))]
    [KnownType(typeof(SharpOSApplication))]
    [KnownType(typeof(SharpFirmwareApplication))]
    [KnownType(typeof(UpdaterServiceApplication))]
    [KnownType(typeof(UnsupportedApplication))]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "Application")]
    public abstract class Application : ICloneable
    {
        [DataMember]
        public string CommandLine { get; set; }

        [DataMember]
        public bool EnforceUserTokenCheck { get; set; }

        [DataMember]
        public string InstallationPath { get; set; }

        [DataMember]
        public ManifestMetadata LatestPackageInstalled { get; set; }

        [DataMember]
        public int ProcessId { get; set; }

        [DataMember]
        public bool RunAsService { get; set; }

        [DataMember]
        public string ServicesDependencies { get; set; }

        [DataMember]
        public string Version { get; set; }

        public abstract ApplicationType Type { get; }

        /// <summary>Where the hotfixer keeps the files it replaced: <![CDATA[<DataPath>\Backup\<application folder>]]>.</summary>
        public string BackupFolder
        {
            get { return Path.Combine(UpdaterServiceConfiguration.DataPath, "Backup", StoreFolderNames.GetApplicationFolder(Type)); }
        }

        /// <summary>The updater runs in system testing (TestMode setting).</summary>
        public bool RunInTestEnvironment
        {
            get { return UpdaterServiceConfiguration.IsInSystemTesting(); }
        }

        /// <summary>An installation of this application can be rolled back while its transcript is kept.</summary>
        public bool CanRollback
        {
            get { return TranscriptManager.Exists(this); }
        }

        /// <summary>A copy of the application with its own copy of the latest package installed.</summary>
        public virtual object Clone()
        {
            var clone = (Application)MemberwiseClone();
            clone.LatestPackageInstalled = (ManifestMetadata)LatestPackageInstalled?.Clone();
            return clone;
        }

        public virtual uint GetProcessId()
        {
            return (uint)ProcessId;
        }

        /// <summary>
        /// The application and the services it depends on (ServicesDependencies, separated by
        /// commas or semicolons), in the order to stop them; the logger is one of them only when
        /// the package holds logger files.
        /// </summary>
        public IList<Application> BuildServicesDependencies(Manifest manifest)
        {
            var applications = new List<Application> { this };
            if (string.IsNullOrEmpty(ServicesDependencies))
            {
                return applications;
            }

            foreach (var serviceName in ServicesDependencies.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
            {
                if (LoggerAssemblySearcher.IsLogger(serviceName) && (manifest == null || !LoggerAssemblySearcher.ContainsLoggerFiles(manifest)))
                {
                    continue;
                }

                applications.Add(new UnsupportedApplication { CommandLine = serviceName, RunAsService = true, InstallationPath = InstallationPath, Version = Version });
            }

            return applications;
        }

        public bool IsRunning()
        {
            try
            {
                return !Process.GetProcessById((int)GetProcessId()).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public void UpgradeVersion()
        {
            var upgradeVersion = UpdateFile.FindUpgradeVersion(InstallationPath, Type);
            if (!string.IsNullOrEmpty(upgradeVersion))
            {
                Version = upgradeVersion;
            }
        }

        protected static uint FindServiceProcessId(string serviceName)
        {
            return new ProcessHelper().FindServiceProcessId(serviceName);
        }
    }
}
