/*
 * Bundles, for one LPM server, a SignalR client, that server's capability state, a version factory
 * and the four translator sets the factory creates at construction. Capability responses passed to
 * UpdateServerCapabilities go to ServerCapabilities, and its event is re-raised here as
 * ServerCapabilitiesAvailable. Dispose releases the SignalR client, detaches from
 * ServerCapabilities and disposes every versioned client the factory holds at that moment.
 */
using System;
using System.Collections.Immutable;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.ClockSync;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    internal class LpmProtocolVersionedClients : ILpmProtocolVersionedClients, IDisposable
    {
        /// <summary>
        /// Read from the factory on every access rather than cached, so Dispose iterates whatever
        /// clients exist at that time.
        /// </summary>
        public ImmutableDictionary<int, IVersionedClient> VersionedClients => VersionFactory.VersionedClients;
        public LpmServer LpmServer { get; }
        public ServerCapabilities ServerCapabilities { get; }
        public ISignalRClient SignalRClient { get; }
        public IVersionFactory VersionFactory { get; }

        /// <summary>
        /// This event is triggered when the server capabilities are available.
        /// </summary>
        public event EventHandler<CapabilitiesEventArgs> ServerCapabilitiesAvailable;

        public IClockSyncVersionTranslators ClockSyncTranslators { get;  }
        public IConfigurationVersionTranslators ConfigurationTranslators { get;  }
        public IConnectionVersionTranslators ConnectionTranslators { get;  }
        public IReadVersionTranslators ReadTranslators { get;  }

        public LpmProtocolVersionedClients(LpmServer lpmServer,
            LpmClientConfiguration configuration,
            X509Certificate2 clientCertificate)
        {
            Guard.CheckForNullArgument(lpmServer, nameof(lpmServer));
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(clientCertificate, nameof(clientCertificate));

            var logger = Logger.LoggerFactory.CreateLogger(configuration.UnitId, Guid.Empty);

            LpmServer = lpmServer;
            SignalRClient = new SignalRClient(lpmServer, configuration, clientCertificate);
            // Created and subscribed before the factory is built, so the factory receives this
            // same instance and no update can arrive before the handler is attached.
            ServerCapabilities = new ServerCapabilities();
            ServerCapabilities.CapabilitiesAvailable += OnCapabilitiesAvailable;
            VersionFactory = new VersionFactory(ServerCapabilities, lpmServer.Uri, configuration, clientCertificate, new DelegatingHandler[0]);
            // Each translator set is created once, here, and is not rebuilt when capabilities
            // change.
            ClockSyncTranslators = VersionFactory.CreateClockSyncTranslators();
            ConfigurationTranslators = VersionFactory.CreateConfigurationTranslators();
            ConnectionTranslators = VersionFactory.CreateConnectionTranslators();
            ReadTranslators = VersionFactory.CreateReadTranslators();
        }

        private void OnCapabilitiesAvailable(object sender, CapabilitiesEventArgs args)
        {
            // Keeps the original sender, which is null when the event comes from
            // ServerCapabilities.
            ServerCapabilitiesAvailable?.Invoke(sender, args);
        }

        public void Dispose()
        {
            SignalRClient.Dispose();
            // Detaches the forwarding handler so later capability updates no longer reach
            // subscribers of this object.
            ServerCapabilities.CapabilitiesAvailable -= OnCapabilitiesAvailable;

            foreach (var client in this.VersionedClients.Values)
            {
                client.Dispose();
            }
        }

        public void UpdateServerCapabilities(Common.Models.CurrentVersion.CapabilityResponse capabilityResponse)
        {
            // A null response, or one whose capability list is null or empty, is rejected by
            // ServerCapabilities and the stored list stays as it was.
            ServerCapabilities.Update(capabilityResponse);
        }
    }
}
