/*
 * Carries an updated server list with the server that reported it; ConnectivityWorkflow raises it
 * only when the configuration reports a changed list, and both constructor arguments are
 * null-checked before being stored.
 */
using System;

using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class ServersInformationEventArgs : EventArgs
    {
        public LpmServer SourceLpmServer { get; }
        public ServersInfo ServersInfo { get; }

        public ServersInformationEventArgs(LpmServer sourceLpmServer, ServersInfo serversInfo)
        {
            Guard.CheckForNullArgument(sourceLpmServer, nameof(sourceLpmServer));
            Guard.CheckForNullArgument(serversInfo, nameof(serversInfo));

            SourceLpmServer = sourceLpmServer;
            ServersInfo = serversInfo;
        }
    }
}
