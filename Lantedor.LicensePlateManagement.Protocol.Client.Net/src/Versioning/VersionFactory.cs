/*
 * Builds the versioned protocol clients and, from them, the translator set for each area. The
 * constructor creates one V0 and one V1 client over the same base URI, configuration, client
 * certificate and delegating handlers and keeps them for its lifetime; each Create method then
 * wraps one or both clients in version translators and pairs them with the shared server
 * capabilities. The dictionaries decide which versions each area can use: read has versions 0 and
 * 1, while connection, configuration and clock sync register only version 1.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;
    using Protocol.Client.LpmProtocolClient.V0;
    using Protocol.Client.LpmProtocolClient.V1;
    using Protocol.Client.Net.Versioning.Configuration;
    using Protocol.Client.Net.Versioning.Connection;
    using Protocol.Common.Capabilities;
    using Protocol.Common.Runtime;
    using Protocol.Client.Net.Versioning.ClockSync;
    using Protocol.Client.Net.Versioning.Read;

    internal class VersionFactory : IVersionFactory
    {
        /// <summary>
        /// Passed to every translator set, which matches it against its registered versions on each
        /// call.
        /// </summary>
        private readonly ServerCapabilities m_serverCapabilities;

        private readonly ILpmProtocolV0Client m_lpmProtocolV0Client;
        private readonly ILpmProtocolV1Client m_lpmProtocolV1Client;

        public ImmutableDictionary<int, IVersionedClient> VersionedClients { get; }

        public VersionFactory(
            ServerCapabilities serverCapabilities,
            Uri baseUri,
            LpmClientConfiguration configuration,
            X509Certificate2 clientCertificate,
            params DelegatingHandler[] handlers)
        {
            Guard.CheckForNullArgument(serverCapabilities, nameof(serverCapabilities));
            Guard.CheckForNullArgument(baseUri, nameof(baseUri));
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(clientCertificate, nameof(clientCertificate));

            m_serverCapabilities = serverCapabilities;

            // Both clients receive the same handlers array and certificate; one client per version
            // is created here and reused by every translator built afterwards.
            m_lpmProtocolV0Client = new LpmProtocolV0Client(baseUri, configuration, clientCertificate, handlers);
            m_lpmProtocolV1Client = new LpmProtocolV1Client(baseUri, configuration, clientCertificate, handlers);

            // Exposes the raw clients by version number, with keys matching the version keys used
            // in the translator dictionaries below.
            VersionedClients = new Dictionary<int, IVersionedClient>
            {
                { 0, m_lpmProtocolV0Client },
                { 1, m_lpmProtocolV1Client }
            }.ToImmutableDictionary();
        }

        public IConnectionVersionTranslators CreateConnectionTranslators()
        {
            // Each call creates a new translator instance, but all instances share the V1 client
            // built in the constructor.
            var connectionLevel1 = new Dictionary<int, IConnectionVersionTranslator>
            {
                { 1, new ConnectionV1Translator(m_lpmProtocolV1Client) }
            };

            return new ConnectionVersionTranslators(connectionLevel1, m_serverCapabilities);
        }

        public IConfigurationVersionTranslators CreateConfigurationTranslators()
        {
            var configurationLevel1 = new Dictionary<int, IConfigurationVersionTranslator>
            {
                { 1, new ConfigurationV1Translator(m_lpmProtocolV1Client) }
            };
            return new ConfigurationVersionTranslators(configurationLevel1, m_serverCapabilities);
        }

        public IReadVersionTranslators CreateReadTranslators()
        {
            var currentReadLevel = new Dictionary<int, IReadVersionTranslator>
            {
                { 0, new ReadV0Translator(m_lpmProtocolV0Client) },
                { 1, new ReadV1Translator(m_lpmProtocolV1Client) }
            };
            return new ReadVersionTranslators(currentReadLevel, m_serverCapabilities);
        }

        public IClockSyncVersionTranslators CreateClockSyncTranslators()
        {
            var clockSyncLevel1 = new Dictionary<int, IClockSyncVersionTranslator>
            {
                { 1, new ClockSyncV1Translator(m_lpmProtocolV1Client) }
            };
            return new ClockSyncVersionTranslators(clockSyncLevel1, m_serverCapabilities);
        }
    }
}
