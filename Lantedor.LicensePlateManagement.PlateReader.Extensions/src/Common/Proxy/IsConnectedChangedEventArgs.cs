/*
 * Carries a connection-state change: the new connected value and the WCF endpoint it concerns,
 * both set once at construction.
 */
using System;
using System.ServiceModel;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy
{
    public class IsConnectedChangedEventArgs : EventArgs
    {
        public IsConnectedChangedEventArgs(bool newValue, EndpointAddress endpointAddress)
        {
            NewValue = newValue;
            EndpointAddress = endpointAddress;
        }

        public EndpointAddress EndpointAddress { get; private set; }

        public bool NewValue { get; private set; }
    }
}
