/*
 * Follows the same read flow as the version 0 translator, but against the V1 endpoint and models:
 * map ReadInfo to ReadInfoV1, post with the caller's headers and cancellation token, throw on a
 * non-success status, and map the body back to ReadResponse.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning.Read
{
    using Mapster;
    using Protocol.Common.Models.CurrentVersion;
    using Protocol.Common.Runtime;
    using System.Threading.Tasks;
    using System.Threading;
    using System.Collections.Generic;
    using System;
    using Protocol.Client.LpmProtocolClient.V1;

    internal class ReadV1Translator : IReadVersionTranslator
    {
        protected readonly ILpmProtocolV1Client Client;

        public ReadV1Translator(ILpmProtocolV1Client client)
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
            // Only the client is null-checked; readInfo and unitId are adapted and sent as given.
            var readInfoV1 = readInfo.Adapt<LpmProtocolClient.V1.Models.ReadInfoV1>();

            var response =
                await Client.ReadV1.PostWithHttpMessagesAsync(
                    unitId,
                    readInfoV1,
                    customHeaders,
                    cancellationToken);

            var body = response.Body;

            response.Response.EnsureSuccessStatusCode();

            var readResponse = body.Adapt<ReadResponse>();

            return readResponse;
        }
    }
}
