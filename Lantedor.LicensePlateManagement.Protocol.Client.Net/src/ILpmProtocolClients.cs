/*
 * Holds one set of versioned clients per server, tracks which set is currently connected, and
 * rebuilds the sets from a client configuration received from a source server.
 */
using System;
using System.Collections.Generic;

using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal interface ILpmProtocolClients
    {
        ILpmProtocolVersionedClients ConnectedClient { get; set; }

        event EventHandler NewSignalRClientAvailable;

        ILpmProtocolVersionedClients GetAllClientsForServer(LpmServer lpmServer);

        List<LpmServer> GetAllServerUris();

        /// <summary>
        /// Unlike the other overload, this one also hands back a unitMoved flag to the caller.
        /// </summary>
        void UpdateClients(LpmClientConfiguration configuration, LpmServer sourceServer, out bool unitMoved);

        List<ISignalRClient> GetAllSignalRClients();

        void UpdateClients(LpmClientConfiguration configuration, LpmServer sourceServer);
    }
}
