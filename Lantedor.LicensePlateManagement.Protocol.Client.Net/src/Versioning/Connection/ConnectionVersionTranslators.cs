/*
 * Routes connection calls to the translator for a protocol version both sides support. Translators
 * are held by version number; for registration and status, the highest registered version and the
 * server's advertised capabilities are handed to CapabilitiesMatcher under
 * Controller.Connectivity, and the version it returns selects the translator. Selection is
 * repeated on every call and nothing is cached.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Threading;
    using Protocol.Common.Capabilities;
    using Protocol.Common.Models.CurrentVersion;

    internal class ConnectionVersionTranslators : IConnectionVersionTranslators
    {
        private readonly ImmutableDictionary<int, IConnectionVersionTranslator> m_translators;
        private readonly ServerCapabilities m_serverCapabilities;
        private readonly CapabilitiesMatcher m_capabilitiesMatcher = new CapabilitiesMatcher();

        public ConnectionVersionTranslators(
            Dictionary<int, IConnectionVersionTranslator> translators,
            ServerCapabilities serverCapabilities)
        {
            // Copied into an immutable dictionary, so later changes to the caller's dictionary do
            // not affect routing.
            m_translators = translators.ToImmutableDictionary();
            m_serverCapabilities = serverCapabilities;
        }

        public async Task<CapabilityResponse> GetCapabilitiesAsync(
            Guid unitId,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            // Fixed to version 1 without consulting the matcher, so this call works whenever a
            // version 1 translator is registered.
            var supportedVersionTranslator = GetVersionTranslator(1);

            var capabilityResponse =
                await supportedVersionTranslator.GetCapabilitiesAsync(
                    unitId,
                    customHeaders,
                    cancellationToken);

            return capabilityResponse;
        }

        public async Task<RegistrationResponse> RegisterUnitAsync(
            Guid unitId,
            UnitConnectionInfo unitConnectionInfo,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            var supportedVersionTranslator = GetSupportedTranslator();

            var response =
                await supportedVersionTranslator.RegisterUnitAsync(
                    unitId,
                    unitConnectionInfo,
                    customHeaders,
                    cancellationToken);

            return response;
        }

        public Task SendStatusAsync(
            Guid unitId,
            KeepAliveInfo keepAliveInfo,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            // This method is not async, so a NotSupportedException from the lookup is thrown
            // straight to the caller instead of inside the returned task, as happens in the other
            // two methods.
            var supportedVersionTranslator = GetSupportedTranslator();

            return supportedVersionTranslator.SendStatusAsync(
                unitId,
                keepAliveInfo,
                customHeaders,
                cancellationToken);
        }

        private IConnectionVersionTranslator GetSupportedTranslator()
        {
            // Max throws InvalidOperationException if no translators were registered.
            var maxVersion = m_translators.Keys.Max();

            // Example: with only version 1 registered, as the factory builds it, maxVersion is 1;
            // if the matcher returns 1 the V1 translator is used, and for any other version the
            // lookup below throws.
            var matchedVersion =
                m_capabilitiesMatcher.Match(Controller.Connectivity, maxVersion, m_serverCapabilities.Capabilities);

            return GetVersionTranslator(matchedVersion);
        }

        private IConnectionVersionTranslator GetVersionTranslator(int version)
        {
            if (!m_translators.ContainsKey(version))
            {
                throw new NotSupportedException(
                    $"There is no IConnectionVersionTranslator supporting version {version}.");
            }

            return m_translators[version];
        }
    }
}
