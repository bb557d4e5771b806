using System;

namespace Lantedor.Updater.Shared
{
    public static class Constants
    {
        /// <summary>
        /// Name of the Lantedor Deployment Executable.
        /// </summary>
        public const string DeployerExecutable = "Lantedor.Deployer.exe";

        public const string LantedorPortalService = "LantedorPortal";

        public const string PlateReaderExecutable = "Lantedor.LicensePlateManagement.PlateReader.exe";

        /// <summary>
        /// The last version of SharpOs that still use a lantedor portal service
        /// </summary>
        public static readonly Version LastSharpOsWithPortal = new Version(11, 0, 0, 0);

        public static readonly string TestModeKey = "TestMode";

        public static class ConfigurationFile
        {
            public static readonly string BroadcastPortKey = "PairingPort";
            public static readonly string DataFolderAttribute = "DataFolder";
            public static readonly string ExitApplicationTimeoutAttribute = "ExitApplicationTimeout";
            public static readonly string GreetingsTimeoutAttribute = "GreetingsTimeout";

            public static readonly string SanityTimeoutAttribute = "SanityTimeout";
            public static readonly string UpdaterServiceConfigurationFile = "Lantedor.UpdaterService.exe.config";
        }

        public static class DeployerParameters
        {
            /// <summary>
            /// Switch (parameter) used by the Deployer.exe to specify the type of application to take care of.
            /// </summary>
            public static readonly string ApplicationTypeSwitch = "/t:";

            /// <summary>
            /// The full path to the log file created by Lantedor.Deployer.exe
            /// <para>It can be used by the Updater service to retrieve the full reason why the update has failed.</para> 
            /// </summary>
            public static readonly string DeployerLogFile = "Lantedor.Deployer.log";

            /// <summary>
            /// Switch (parameter) used by the Deployer.exe to specify the installation path to the host.
            /// </summary>
            public static readonly string InstallationPathSwitch = "/i:";

            /// <summary>
            /// Switch (parameter) used by the Deployer.exe to specify whether an application must be killed if it does not leave properly.
            /// </summary>
            public static readonly string KillSwitch = "/k:";

            /// <summary>
            /// Switch (parameter) used by the Deployer.exe to specify the full path to the log file.
            /// </summary>
            public static readonly string LoggerFileSwitch = "/l:";

            /// <summary>
            /// Switch (parameter) used by the Deployer.exe to specify the full path to the status file generated during the operation on the host.
            /// </summary>
            public static readonly string StatusFilePathSwitch = "/s:";

            /// <summary>
            /// Switch (parameter) used by the Deployer.exe to specify whether the package should be downloaded from the web or not.
            /// </summary>
            public static readonly string UpdateFromWebSwitch = "/w:";
        }

        public static class DeployerStatusCodes
        {
            /// <summary>
            /// Returned status code by Lantedor.Deployer.exe when asking to update to an already running application (and /ignoreBusy is not equal to true).
            /// <para>US_BUSY [EN] The application is busy upgrading, please try later.</para>
            /// </summary>
            public static readonly string Busy = "BUSY";

            /// <summary>
            /// Returned status code by Lantedor.Deployer.exe when the update went successfully.
            /// <para>US_OK [EN] The updating process completed successfully.</para>
            /// </summary>
            public static readonly string Completed = "OK";

            /// <summary>
            /// Returned status code by Lantedor.Deployer.exe when the update went wrong for an unknown reason (bug).
            /// <para>US_ERR_UNEXPECTED [EN] Unexpected error occured while running the upgrade process.</para>
            /// </summary>
            public static readonly string Error = "ERROR";

            /// <summary>
            /// Returned status code by Lantedor.Deployer.exe when the update failed for some known reason.
            /// <para>US_ERR_* [EN] See the logs for a detailed description of the error. (see ErrorCode)</para>
            /// </summary>
            public static readonly string Fail = "FAIL";
        }

        public static class DiscoveryService
        {
            public static readonly string BroadcastHttpUrl = "http://{0}:{1}/PatrollerDiscovery";
            public static readonly string DiscoveryTcpUrl = "net.tcp://{0}:{1}/PairingDiscovery";
        }

        public static class UpgradeContextFile
        {
            public static readonly string ContextElementName = "Context";
            public static readonly string RequestIdAttributeName = "RequestId";
        }

        public static class UpgradeStatus
        {
            public static readonly string ContextExtension = ".context";
            public static readonly string StatusExtension = ".status";
            public static readonly string StatusFolder = "Status";
        }

        public static class CacheInfo
        {
            public const string CacheFolder = "Cache";
            public const string NoVersionFolder = "NoVersion";
            public const string PartFiles = ".part";
            public const string UpgradeVersionFile = ".version";
        }
    }
}
