using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common;
using Lantedor.LicensePlateManagement.Protocol.Common.Extensions;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Lantedor.LicensePlateManagement.Protocol.Common.Security;
using Microsoft.Rest;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient
{
    /// <summary>
    /// REST client of the LPM server: JSON over HTTPS with the unit's client certificate, the server
    /// certificate checked against the configured thumbprints, and the unit headers on each request.
    /// </summary>
    public abstract class LpmProtocolRestClient<T> : ServiceClient<T>, IVersionedClient where T : ServiceClient<T>
    {
        protected LpmProtocolRestClient(Uri baseUri, LpmClientConfiguration configuration, X509Certificate2 clientCertificate, DelegatingHandler[] handlers)
            : base(CreateRootHandler(configuration, clientCertificate), new DelegatingHandler[] { new LpmProtocolHeadersHandler(configuration) }.Concat(handlers ?? new DelegatingHandler[0]).ToArray())
        {
            Guard.CheckForNullArgument(baseUri, nameof(baseUri));
            BaseUri = baseUri;
        }

        public Uri BaseUri { get; }

        internal async Task<HttpOperationResponse<TBody>> SendAsync<TBody>(HttpMethod method, string relativePath, object body, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, new Uri(BaseUri, relativePath));
            string requestContent = null;
            if (body != null)
            {
                requestContent = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(requestContent, Encoding.UTF8, Resources.JsonContentType);
            }

            if (customHeaders != null)
            {
                foreach (var header in customHeaders)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string responseContent = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpOperationException($"Operation returned an invalid status code '{response.StatusCode}'")
                {
                    Request = new HttpRequestMessageWrapper(request, requestContent),
                    Response = new HttpResponseMessageWrapper(response, responseContent)
                };
            }

            return new HttpOperationResponse<TBody>
            {
                Request = request,
                Response = response,
                Body = string.IsNullOrEmpty(responseContent) ? default(TBody) : JsonConvert.DeserializeObject<TBody>(responseContent)
            };
        }

        private static HttpClientHandler CreateRootHandler(LpmClientConfiguration configuration, X509Certificate2 clientCertificate)
        {
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            Guard.CheckForNullArgument(clientCertificate, nameof(clientCertificate));

            var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
            handler.ClientCertificates.Add(clientCertificate);
            handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => configuration.ServerCertificateValidationCallback(request, certificate, chain, errors);
            return handler;
        }
    }

    /// <summary>
    /// Adds the unit id, serial number and the validation header (a time stamp encrypted with the
    /// pre-shared key, with its initialization vector) to each request.
    /// </summary>
    public class LpmProtocolHeadersHandler : DelegatingHandler
    {
        private readonly LpmClientConfiguration m_configuration;
        private readonly ICryptography m_cryptography = new Cryptography();

        public LpmProtocolHeadersHandler(LpmClientConfiguration configuration)
        {
            m_configuration = configuration;
        }

        /// <summary>
        /// The AES key both ends derive from the pre-shared key.
        /// </summary>
        public static byte[] GetKey(string preSharedKey)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(preSharedKey));
            }
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Add(Resources.UnitIdHeaderName, m_configuration.UnitId.ToString());
            request.Headers.Add(Resources.SerialNumberHeaderName, m_configuration.SerialNumber);

            if (m_cryptography.TryGetInitializationVector(out byte[] initializationVector))
            {
                var result = request.AddEncryptedHeader(m_cryptography, new ValidationMessage(), GetKey(m_configuration.PreSharedKey), initializationVector);
                if (result.Failed)
                {
                    throw new HttpRequestException(result.ErrorMessage);
                }

                request.AddInitializationVectorHeader(initializationVector);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
