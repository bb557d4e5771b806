/*
 * The application of type PlateReaderServer on a fixed Sharp: the plate reader, which also knows
 * its security center's end point.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "PlateReaderSecurityCenterApplication")]
    public sealed class PlateReaderSecurityCenterApplication : ClientApplication
    {
        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.PlateReaderServer;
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
