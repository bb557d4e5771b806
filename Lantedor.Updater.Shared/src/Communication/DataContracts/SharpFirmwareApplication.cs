/*
 * Describes a firmware application as a data contract serialized under the Entities namespace. Its
 * Type is fixed to SharpFirmware, and Clone builds an independent copy of it.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "SharpFirmwareApplication")]
    public sealed class SharpFirmwareApplication : Application
    {
        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.SharpFirmware;
            }
        }

        /// <summary>
        /// Each shared setting is copied by assignment, while LatestPackageInstalled is cloned, so
        /// the copy's package metadata is a separate object. LatestPackageInstalled must be
        /// non-null here, because Clone is called on it.
        /// </summary>
        public override object Clone()
        {
            return new SharpFirmwareApplication
            {
                CommandLine = CommandLine,
                EnforceUserTokenCheck = EnforceUserTokenCheck,
                InstallationPath = InstallationPath,
                ProcessId = ProcessId,
                Version = Version,
                RunAsService = RunAsService,
                LatestPackageInstalled = (ManifestMetadata)LatestPackageInstalled.Clone()
            };
        }
    }
}
