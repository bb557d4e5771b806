/*
 * Concrete client application of type SharpOS: it reports a constant Type and builds copies of
 * itself through Clone, carrying the inherited settings and the endpoint over to the new instance.
 */
using Lantedor.Updater.Shared.Enumerations;
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [DataContract(Name = "SharpOSApplication", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities")]
    [Serializable]
    public class SharpOSApplication : ClientApplication
    {
        /// <summary>
        /// Computed from the class, so every instance reports ApplicationType.SharpOS.
        /// </summary>
        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.SharpOS;
            }
        }

        /// <summary>
        /// Copies each listed property into a new instance; the endpoint reference is shared with
        /// the source, while LatestPackageInstalled is replaced by the result of its own Clone cast
        /// back to ManifestMetadata. Properties not listed here keep their defaults in the copy.
        /// </summary>
        public override object Clone()
        {
            return new SharpOSApplication
                   {
                       CommandLine = CommandLine,
                       EnforceUserTokenCheck = EnforceUserTokenCheck,
                       InstallationPath = InstallationPath,
                       ProcessId = ProcessId,
                       Version = Version,
                       SecurityCenterEndPoint = SecurityCenterEndPoint,
                       RunAsService = RunAsService,
                       LatestPackageInstalled = (ManifestMetadata) LatestPackageInstalled.Clone(),
                   };
        }
    }
}
