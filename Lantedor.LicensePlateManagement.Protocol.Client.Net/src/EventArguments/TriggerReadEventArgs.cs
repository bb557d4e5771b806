using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments
{
    public class TriggerReadEventArgs : EventArgs
    {
        public string DeviceName { get; }

        public TriggerReadEventArgs(string deviceName)
        {
            DeviceName = deviceName;
        }
    }
}
