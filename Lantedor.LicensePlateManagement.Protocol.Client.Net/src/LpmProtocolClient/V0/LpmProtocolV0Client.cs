using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V0.Models;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Microsoft.Rest;

namespace Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V0
{
    public interface ILpmProtocolV0Client : IVersionedClient
    {
        IReadV0 ReadV0 { get; }
    }

    public interface IReadV0
    {
        Task<HttpOperationResponse<ReadResponseV0>> PostWithHttpMessagesAsync(Guid unitId, ReadInfoV0 readInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Version 0 of the LPM protocol: reads only, under api/v0/units/{unitId}/.
    /// </summary>
    public class LpmProtocolV0Client : LpmProtocolRestClient<LpmProtocolV0Client>, ILpmProtocolV0Client, IReadV0
    {
        public LpmProtocolV0Client(Uri baseUri, LpmClientConfiguration configuration, X509Certificate2 clientCertificate, params DelegatingHandler[] handlers)
            : base(baseUri, configuration, clientCertificate, handlers)
        {
        }

        public IReadV0 ReadV0 => this;

        public Task<HttpOperationResponse<ReadResponseV0>> PostWithHttpMessagesAsync(Guid unitId, ReadInfoV0 readInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<ReadResponseV0>(HttpMethod.Post, $"api/v0/units/{unitId}/reads", readInfo, customHeaders, cancellationToken);
    }
}
