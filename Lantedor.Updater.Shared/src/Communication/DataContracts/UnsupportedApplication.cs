/*
 * Describes an application the updater does not handle, serialized as UnsupportedApplication with
 * Type fixed to Unsupported. It can be cloned, and it reports its process id either through its
 * service or from the stored value.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "UnsupportedApplication")]
    public sealed class UnsupportedApplication : Application
    {
        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.Unsupported;
            }
        }

        /// <summary>
        /// The copy sets no LatestPackageInstalled, so that property keeps its default value on the
        /// clone.
        /// </summary>
        public override object Clone()
        {
            return new UnsupportedApplication
            {
                CommandLine = CommandLine,
                EnforceUserTokenCheck = EnforceUserTokenCheck,
                InstallationPath = InstallationPath,
                ProcessId = ProcessId,
                Version = Version,
                RunAsService = RunAsService
            };
        }

        /// <summary>
        /// For a service, the stored ProcessId is ignored and the id is looked up from CommandLine
        /// through FindServiceProcessId; otherwise the stored value is cast to uint.
        /// </summary>
        public override uint GetProcessId()
        {
            if (RunAsService)
                return FindServiceProcessId(CommandLine);
            return (uint)ProcessId;
        }
    }
}
