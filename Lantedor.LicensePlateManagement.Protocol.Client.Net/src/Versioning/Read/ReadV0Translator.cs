/*
 * Sends a read to the version 0 read endpoint: the current ReadInfo is mapped to the generated V0
 * model, posted through the V0 client with the caller's headers and cancellation token, and the
 * body is mapped back to ReadResponse.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read
{
    using System.Threading.Tasks;
    using System.Threading;
    using Mapster;
    using System.Collections.Generic;
    using Protocol.Common.Models.CurrentVersion;
    using Protocol.Common.Runtime;
    using Protocol.Client.LpmProtocolClient.V0;
    using System;

    internal class ReadV0Translator : IReadVersionTranslator
    {
        protected readonly ILpmProtocolV0Client Client;

        public ReadV0Translator(ILpmProtocolV0Client client)
        {
            Guard.CheckForNullArgument(client, nameof(client));

            Client = client;
        }

        public async Task<ReadResponse> PostReadAsync(
            Guid unitId,
            ReadInfo readInfo,
            Dictionary<string, List<string>> customHeaders = null,
            CancellationToken cancellationToken = default)
        {
            var readInfoV0 = readInfo.Adapt<LpmProtocolClient.V0.Models.ReadInfoV0>();

            var response =
                await Client.ReadV0.PostWithHttpMessagesAsync(
                    unitId,
                    readInfoV0,
                    customHeaders: customHeaders,
                    cancellationToken: cancellationToken);

            // The body is taken before the status check but only mapped after
            // EnsureSuccessStatusCode passes, so a failed status still ends in
            // HttpRequestException.
            var body = response.Body;

            response.Response.EnsureSuccessStatusCode();

            var readResponse = body.Adapt<ReadResponse>();

            return readResponse;
        }
    }
}
