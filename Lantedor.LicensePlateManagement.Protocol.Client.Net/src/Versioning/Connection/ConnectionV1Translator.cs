/*
 * Adapts the version 1 connection endpoints (capabilities, keep-alive status and unit
 * registration) to the current-version models. Each method maps its input to the generated V1 type
 * with Mapster, calls the shared V1 client with the caller's custom headers and cancellation
 * token, throws on a non-success status and maps the body back. No Guard checks are made here, so
 * the unit id and models reach the client as given.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Connection
{
    using Mapster;
    using System.Net.Http;
    using Protocol.Common.Models.CurrentVersion;
    using Protocol.Common.Runtime;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Threading;
    using System;
    using Protocol.Client.LpmProtocolClient.V1;

    internal class ConnectionV1Translator : IConnectionVersionTranslator
    {
        protected readonly ILpmProtocolV1Client Client;

        public ConnectionV1Translator(ILpmProtocolV1Client client)
        {
            Guard.CheckForNullArgument(client, nameof(client));
            Client = client;
        }

        public async Task<CapabilityResponse> GetCapabilitiesAsync(
            Guid unitId,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            var response = await Client.ConnectionV1.CapabilitiesWithHttpMessagesAsync(unitId, customHeaders,
                cancellationToken);

            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;

            // Capabilities go through a dedicated converter rather than a direct Adapt of the
            // whole body.
            return ConvertCapabilityResponseV1(body);
        }

        public async Task SendStatusAsync(
            Guid unitId,
            KeepAliveInfo keepAliveInfo,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            var unitKeepAliveInfoV1 = keepAliveInfo.Adapt<LpmProtocolClient.V1.Models.KeepAliveInfoV1>();

            var response = await Client.ConnectionV1.PutStatusWithHttpMessagesAsync(unitId, unitKeepAliveInfoV1, customHeaders, cancellationToken);

            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;

            // A 2xx status is not enough: the body carries its own failure flag, and a null flag
            // counts as success because GetValueOrDefault yields false.
            if (body.Failed.GetValueOrDefault())
            {
                // Raised as HttpRequestException so callers can handle it the same way as a failed
                // status code.
                throw new HttpRequestException($"The Keep Alive request completed with errors: {body.ErrorMessage}");
            }
        }

        public async Task<RegistrationResponse> RegisterUnitAsync(
            Guid unitId,
            UnitConnectionInfo unitConnectionInfo,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            var unitConnectionInfoV1 = unitConnectionInfo.Adapt<LpmProtocolClient.V1.Models.UnitConnectionInfoV1>();

            var response = await Client.ConnectionV1.PutUnitInformationWithHttpMessagesAsync(unitId, unitConnectionInfoV1, customHeaders, cancellationToken);

            response.Response.EnsureSuccessStatusCode();

            var body = response.Body;
            return body.Adapt<RegistrationResponse>();
        }

        private CapabilityResponse ConvertCapabilityResponseV1(
            LpmProtocolClient.V1.Models.CapabilityResponseV1 responseV1)
        {
            // Only the Capabilities list is mapped, element by element, to ControllerVersion; the
            // result is then passed to the CapabilityResponse constructor.
            var capabilities = responseV1.Capabilities.Adapt<List<Protocol.Common.Capabilities.ControllerVersion>>();
            var response = new CapabilityResponse(capabilities);

            return response;
        }
    }
}
