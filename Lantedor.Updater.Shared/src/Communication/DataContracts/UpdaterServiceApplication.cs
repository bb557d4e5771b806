/*
 * The application of type UpdaterService: the updater service itself.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "UpdaterServiceApplication")]
    public sealed class UpdaterServiceApplication : Application
    {
        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.UpdaterService;
            }
        }

        public override uint GetProcessId()
        {
            if (RunAsService)
                return FindServiceProcessId(CommandLine);
            return (uint)ProcessId;
        }
    }
}
