using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration
{
    /// <summary>
    /// Forwards the configuration calls to the translator of the highest version the server supports.
    /// </summary>
    internal class ConfigurationVersionTranslators : IConfigurationVersionTranslators
    {
        private readonly ImmutableDictionary<int, IConfigurationVersionTranslator> m_translators;
        private readonly ServerCapabilities m_serverCapabilities;
        private readonly CapabilitiesMatcher m_capabilitiesMatcher = new CapabilitiesMatcher();

        public ConfigurationVersionTranslators(Dictionary<int, IConfigurationVersionTranslator> translators, ServerCapabilities serverCapabilities)
        {
            m_translators = translators.ToImmutableDictionary();
            m_serverCapabilities = serverCapabilities;
        }

        public Task<GpsInfo> GetGpsInfoAsync(Guid unitId) => GetSupportedTranslator().GetGpsInfoAsync(unitId);

        public Task<ServersInfo> GetLpmServersInfoAsync(Guid unitId) => GetSupportedTranslator().GetLpmServersInfoAsync(unitId);

        public Task<CertificateThumbprintResponse> PutCertificateThumbprintAsync(Guid unitId, CertificateThumbprintInfo certificateThumbprintInfo)
            => GetSupportedTranslator().PutCertificateThumbprintAsync(unitId, certificateThumbprintInfo);

        public Task<WatchItemsInfo> GetWatchItemsAsync(Guid unitId) => GetSupportedTranslator().GetWatchItemsAsync(unitId);

        private IConfigurationVersionTranslator GetSupportedTranslator()
        {
            var matchedVersion = m_capabilitiesMatcher.Match(Controller.Configuration, m_translators.Keys.Max(), m_serverCapabilities.Capabilities);
            if (!m_translators.ContainsKey(matchedVersion))
            {
                throw new NotSupportedException($"There is no IConfigurationVersionTranslator supporting version {matchedVersion}.");
            }

            return m_translators[matchedVersion];
        }
    }
}
