using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1.Models;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Microsoft.Rest;

namespace Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1
{
    public interface ILpmProtocolV1Client : IVersionedClient
    {
        IConnectionV1 ConnectionV1 { get; }

        IConfigurationV1 ConfigurationV1 { get; }

        IReadV1 ReadV1 { get; }

        IClockSyncV1 ClockSyncV1 { get; }
    }

    public interface IConnectionV1
    {
        Task<HttpOperationResponse<CapabilityResponseV1>> CapabilitiesWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task<HttpOperationResponse<KeepAliveResponseV1>> PutStatusWithHttpMessagesAsync(Guid unitId, KeepAliveInfoV1 keepAliveInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task<HttpOperationResponse<RegistrationResponseV1>> PutUnitInformationWithHttpMessagesAsync(Guid unitId, UnitConnectionInfoV1 unitConnectionInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    public interface IConfigurationV1
    {
        Task<HttpOperationResponse<GpsInfoV1>> GpsWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task<HttpOperationResponse<ServersInfoV1>> LpmServersWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task<HttpOperationResponse<CertificateThumbprintResponseV1>> CertificateThumbprintAsyncWithHttpMessagesAsync(Guid unitId, CertificateThumbprintInfoV1 certificateThumbprintInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);

        Task<HttpOperationResponse<WatchItemsInfoV1>> WatchItemsWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    public interface IReadV1
    {
        Task<HttpOperationResponse<ReadResponseV1>> PostWithHttpMessagesAsync(Guid unitId, ReadInfoV1 readInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    public interface IClockSyncV1
    {
        Task<HttpOperationResponse<ClockSyncResponseV1>> GetWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Version 1 of the LPM protocol: resources under api/v1/units/{unitId}/.
    /// </summary>
    public class LpmProtocolV1Client : LpmProtocolRestClient<LpmProtocolV1Client>, ILpmProtocolV1Client, IConnectionV1, IConfigurationV1, IReadV1, IClockSyncV1
    {
        public LpmProtocolV1Client(Uri baseUri, LpmClientConfiguration configuration, X509Certificate2 clientCertificate, params DelegatingHandler[] handlers)
            : base(baseUri, configuration, clientCertificate, handlers)
        {
        }

        public IConnectionV1 ConnectionV1 => this;

        public IConfigurationV1 ConfigurationV1 => this;

        public IReadV1 ReadV1 => this;

        public IClockSyncV1 ClockSyncV1 => this;

        private static string Path(Guid unitId, string resource) => $"api/v1/units/{unitId}/{resource}";

        public Task<HttpOperationResponse<CapabilityResponseV1>> CapabilitiesWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<CapabilityResponseV1>(HttpMethod.Get, Path(unitId, "capabilities"), null, customHeaders, cancellationToken);

        public Task<HttpOperationResponse<KeepAliveResponseV1>> PutStatusWithHttpMessagesAsync(Guid unitId, KeepAliveInfoV1 keepAliveInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<KeepAliveResponseV1>(HttpMethod.Put, Path(unitId, "status"), keepAliveInfo, customHeaders, cancellationToken);

        public Task<HttpOperationResponse<RegistrationResponseV1>> PutUnitInformationWithHttpMessagesAsync(Guid unitId, UnitConnectionInfoV1 unitConnectionInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<RegistrationResponseV1>(HttpMethod.Put, Path(unitId, "information"), unitConnectionInfo, customHeaders, cancellationToken);

        public Task<HttpOperationResponse<GpsInfoV1>> GpsWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<GpsInfoV1>(HttpMethod.Get, Path(unitId, "gps"), null, customHeaders, cancellationToken);

        public Task<HttpOperationResponse<ServersInfoV1>> LpmServersWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<ServersInfoV1>(HttpMethod.Get, Path(unitId, "servers"), null, customHeaders, cancellationToken);

        public Task<HttpOperationResponse<CertificateThumbprintResponseV1>> CertificateThumbprintAsyncWithHttpMessagesAsync(Guid unitId, CertificateThumbprintInfoV1 certificateThumbprintInfo, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<CertificateThumbprintResponseV1>(HttpMethod.Put, Path(unitId, "thumbprint"), certificateThumbprintInfo, customHeaders, cancellationToken);

        public Task<HttpOperationResponse<WatchItemsInfoV1>> WatchItemsWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
            => SendAsync<WatchItemsInfoV1>(HttpMethod.Get, Path(unitId, "watchitems"), null, customHeaders, cancellationToken);

        Task<HttpOperationResponse<ReadResponseV1>> IReadV1.PostWithHttpMessagesAsync(Guid unitId, ReadInfoV1 readInfo, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken)
            => SendAsync<ReadResponseV1>(HttpMethod.Post, Path(unitId, "reads"), readInfo, customHeaders, cancellationToken);

        Task<HttpOperationResponse<ClockSyncResponseV1>> IClockSyncV1.GetWithHttpMessagesAsync(Guid unitId, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken)
            => SendAsync<ClockSyncResponseV1>(HttpMethod.Get, Path(unitId, "clock"), null, customHeaders, cancellationToken);
    }
}
