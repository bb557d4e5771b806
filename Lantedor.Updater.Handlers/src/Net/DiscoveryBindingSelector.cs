/*
 * The WCF binding and address of the pairing discovery service (IPairingClient) that mobile
 * Sharps host for their patroller: net.tcp, no security, at net.tcp://<address>:<port>/PairingDiscovery.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Lantedor.Updater.Shared;

namespace Lantedor.Updater.Handlers.Net
{
    internal static class DiscoveryBindingSelector
    {
        public static Binding GetBinding()
        {
            return new NetTcpBinding(SecurityMode.None)
            {
                OpenTimeout = TimeSpan.FromSeconds(10),
                SendTimeout = TimeSpan.FromSeconds(10),
                CloseTimeout = TimeSpan.FromSeconds(5)
            };
        }

        public static string GetEndPointAddress(IPAddress address, uint port)
        {
            return string.Format(Constants.DiscoveryService.DiscoveryTcpUrl, address, port);
        }
    }
}
