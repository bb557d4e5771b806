using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments
{
    public class UnitIdUpdatedEventArgs : EventArgs
    {
        public Guid UnitId { get; }

        public UnitIdUpdatedEventArgs(Guid unitId)
        {
            UnitId = unitId;
        }
    }
}
