using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Mapster;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.ClockSync
{
    internal interface IClockSyncVersionTranslator
    {
        Task<ClockSyncResponse> GetClockSyncAsync(Guid unitId);
    }

    internal interface IClockSyncVersionTranslators : IClockSyncVersionTranslator
    {
    }

    internal class ClockSyncV1Translator : IClockSyncVersionTranslator
    {
        protected readonly ILpmProtocolV1Client Client;

        public ClockSyncV1Translator(ILpmProtocolV1Client client)
        {
            Guard.CheckForNullArgument(client, nameof(client));
            Client = client;
        }

        public async Task<ClockSyncResponse> GetClockSyncAsync(Guid unitId)
        {
            Guard.CheckForEmptyGuid(unitId, nameof(unitId));

            var response = await Client.ClockSyncV1.GetWithHttpMessagesAsync(unitId);

            response.Response.EnsureSuccessStatusCode();

            return response.Body.Adapt<ClockSyncResponse>();
        }
    }

    /// <summary>
    /// Forwards the clock sync calls to the translator of the highest version the server supports.
    /// </summary>
    internal class ClockSyncVersionTranslators : IClockSyncVersionTranslators
    {
        private readonly ImmutableDictionary<int, IClockSyncVersionTranslator> m_translators;
        private readonly ServerCapabilities m_serverCapabilities;
        private readonly CapabilitiesMatcher m_capabilitiesMatcher = new CapabilitiesMatcher();

        public ClockSyncVersionTranslators(Dictionary<int, IClockSyncVersionTranslator> translators, ServerCapabilities serverCapabilities)
        {
            m_translators = translators.ToImmutableDictionary();
            m_serverCapabilities = serverCapabilities;
        }

        public Task<ClockSyncResponse> GetClockSyncAsync(Guid unitId)
        {
            var matchedVersion = m_capabilitiesMatcher.Match(Controller.ClockSync, m_translators.Keys.Max(), m_serverCapabilities.Capabilities);
            if (!m_translators.ContainsKey(matchedVersion))
            {
                throw new NotSupportedException($"There is no IClockSyncVersionTranslator supporting version {matchedVersion}.");
            }

            return m_translators[matchedVersion].GetClockSyncAsync(unitId);
        }
    }
}
