/*
 * Chooses which read translator serves a request from those registered by version number. Each
 * PostReadAsync call takes the highest registered version, lets CapabilitiesMatcher pick a version
 * under Controller.Read against the server's advertised capabilities, and forwards the request
 * unchanged to the translator for that version.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read
{
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Threading;
    using Protocol.Common.Capabilities;
    using Protocol.Common.Models.CurrentVersion;
    using System;

    internal class ReadVersionTranslators : IReadVersionTranslators
    {
        private readonly ImmutableDictionary<int, IReadVersionTranslator> m_translators;
        private readonly ServerCapabilities m_serverCapabilities;
        private readonly CapabilitiesMatcher m_capabilitiesMatcher = new CapabilitiesMatcher();

        public ReadVersionTranslators(
            Dictionary<int, IReadVersionTranslator> translators,
            ServerCapabilities serverCapabilities)
        {
            // Copied into an immutable dictionary, so later changes to the caller's dictionary do
            // not affect which translator is chosen.
            m_translators = translators.ToImmutableDictionary();
            m_serverCapabilities = serverCapabilities;
        }

        public async Task<ReadResponse> PostReadAsync(
            Guid unitId,
            ReadInfo readInfo,
            Dictionary<string, List<string>> customHeaders,
            CancellationToken cancellationToken)
        {
            var supportedVersionTranslator = GetSupportedTranslator();

            var readResponse =
                await supportedVersionTranslator.PostReadAsync(
                    unitId,
                    readInfo,
                    customHeaders,
                    cancellationToken);

            return readResponse;
        }

        private IReadVersionTranslator GetSupportedTranslator()
        {
            // Example: the factory registers versions 0 and 1, so maxVersion is 1; the matcher may
            // then choose 1 or 0, and both have translators. An empty dictionary makes Max throw
            // InvalidOperationException.
            var maxVersion = m_translators.Keys.Max();

            var matchedVersion = m_capabilitiesMatcher.Match(Controller.Read, maxVersion, m_serverCapabilities.Capabilities);


            if (!m_translators.ContainsKey(matchedVersion))
            {
                throw new NotSupportedException(
                    $"There is no IReadVersionTranslator supporting version {matchedVersion}.");
            }

            return m_translators[matchedVersion];
        }
    }
}
