/*
 * The application of type PlateReaderServer: the plate reader of a mobile Sharp.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "PlateReaderApplication")]
    public sealed class PlateReaderApplication : Application
    {
        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.PlateReaderServer;
            }
        }

        /// <summary>
        /// The same plate reader seen as a fixed Sharp's (security center) application, with no
        /// security center end point known.
        /// </summary>
        public PlateReaderSecurityCenterApplication AsPlateReaderSecurityCenterApplication()
        {
            return new PlateReaderSecurityCenterApplication
            {
                CommandLine = CommandLine,
                EnforceUserTokenCheck = EnforceUserTokenCheck,
                InstallationPath = InstallationPath,
                ProcessId = ProcessId,
                Version = Version,
                RunAsService = RunAsService,
                ServicesDependencies = ServicesDependencies,
                LatestPackageInstalled = LatestPackageInstalled
            };
        }

        public override uint GetProcessId()
        {
            if (RunAsService)
                return FindServiceProcessId(CommandLine);
            return (uint)ProcessId;
        }
    }
}
