/*
 * Exposes version 1 of the configuration endpoints for a unit. Each method checks its arguments
 * through Guard, calls the matching operation on the shared V1 protocol client, turns a
 * non-success HTTP status into an exception, and maps the generated V1 body onto the
 * current-version model with Mapster. The methods share only the injected client and hold no other
 * state, so they can be called in any order.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Configuration
{
    using Mapster;
    using System.Net.Http;
    using Protocol.Common.Models.CurrentVersion;
    using Protocol.Common.Runtime;
    using System.Threading.Tasks;
    using System;
    using Protocol.Client.LpmProtocolClient.V1;

    internal class ConfigurationV1Translator : IConfigurationVersionTranslator
    {
        protected readonly ILpmProtocolV1Client Client;

        public ConfigurationV1Translator(ILpmProtocolV1Client client)
        {
            Guard.CheckForNullArgument(client, nameof(client));
            Client = client;
        }

        public async Task<GpsInfo> GetGpsInfoAsync(Guid unitId)
        {
            Guard.CheckForEmptyGuid(unitId, nameof(unitId));

            // The WithHttpMessages variant returns both the raw HttpResponseMessage and the
            // deserialized body, which the next steps use separately.
            var response = await Client.ConfigurationV1.GpsWithHttpMessagesAsync(unitId);

            // Throws HttpRequestException for any non-2xx status, so the Adapt below only runs on
            // a success response.
            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;
            return body.Adapt<GpsInfo>();
        }

        public async Task<ServersInfo> GetLpmServersInfoAsync(Guid unitId)
        {
            Guard.CheckForEmptyGuid(unitId, nameof(unitId));

            var response = await Client.ConfigurationV1.LpmServersWithHttpMessagesAsync(unitId);

            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;
            return body.Adapt<ServersInfo>();
        }

        public async Task<CertificateThumbprintResponse> PutCertificateThumbprintAsync(Guid unitId, CertificateThumbprintInfo certificateThumbprintInfo)
        {
            Guard.CheckForEmptyGuid(unitId, nameof(unitId));
            Guard.CheckForNullArgument(certificateThumbprintInfo, nameof(certificateThumbprintInfo));

            // The current-version model is mapped by property name onto the generated V1 wire type
            // before sending, and the response is mapped back the other way afterwards.
            var logCertificateThumbprintInfoV1 = certificateThumbprintInfo.Adapt<LpmProtocolClient.V1.Models.CertificateThumbprintInfoV1>();

            var response =
                await Client.ConfigurationV1.CertificateThumbprintAsyncWithHttpMessagesAsync(
                    unitId,
                    logCertificateThumbprintInfoV1);

            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;

            return body.Adapt<CertificateThumbprintResponse>();
        }

        public async Task<WatchItemsInfo> GetWatchItemsAsync(Guid unitId)
        {
            Guard.CheckForEmptyGuid(unitId, nameof(unitId));

            var response = await Client.ConfigurationV1.WatchItemsWithHttpMessagesAsync(unitId);

            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;

            return body.Adapt<WatchItemsInfo>();
        }
    }
}
