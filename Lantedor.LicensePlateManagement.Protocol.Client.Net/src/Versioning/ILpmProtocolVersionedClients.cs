/*
 * Bundles what is needed to talk to one server: its LpmServer, its SignalR client, the versioned
 * clients keyed by int, the capabilities the server reported, and one translator collection per
 * protocol area. These four areas match the four Create methods of IVersionFactory. Disposable.
 */
using System;
using System.Collections.Immutable;

using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.ClockSync;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    internal interface ILpmProtocolVersionedClients : IDisposable
    {
        /// <summary>
        /// Same immutable int-keyed map type as IVersionFactory.VersionedClients.
        /// </summary>
        ImmutableDictionary<int, IVersionedClient> VersionedClients { get; }

        ServerCapabilities ServerCapabilities { get; }

        ISignalRClient SignalRClient { get; }

        LpmServer LpmServer { get; }

        IVersionFactory VersionFactory { get; }

        IClockSyncVersionTranslators ClockSyncTranslators { get; }

        IConfigurationVersionTranslators ConfigurationTranslators { get; }

        IConnectionVersionTranslators ConnectionTranslators { get; }

        IReadVersionTranslators ReadTranslators { get; }

        /// <summary>
        /// Its event args type matches the one ISecurityCenterClient.ServerCapabilitiesAvailable
        /// uses.
        /// </summary>
        event EventHandler<CapabilitiesEventArgs> ServerCapabilitiesAvailable;

        /// <summary>
        /// Takes the server's CapabilityResponse, while the ServerCapabilities property exposes a
        /// ServerCapabilities object.
        /// </summary>
        void UpdateServerCapabilities(CapabilityResponse capabilityResponse);
    }
}
