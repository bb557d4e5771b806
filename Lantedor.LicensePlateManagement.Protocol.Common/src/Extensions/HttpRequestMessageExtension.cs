namespace Lantedor.LicensePlateManagement.Protocol.Common.Extensions
{
    #region Usings

    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;
    using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
    using Lantedor.LicensePlateManagement.Protocol.Common.Security;

    #endregion

    /// <summary>
    /// Provides helpers as extensions for a <see cref="HttpRequestMessage"/>.
    /// </summary>
    public static class HttpRequestMessageExtension
    {
        /// <summary>
        /// Encrypts the request message for this instance of the HTTP request message.
        /// </summary>
        /// <param name="httpRequest">The HTTP request.</param>
        /// <param name="crypto">The crypto.</param>
        /// <param name="key">The key.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        /// <returns>A task containing the result of the method.</returns>
        public static async Task<Response> EncryptBodyAsync(this HttpRequestMessage httpRequest, ICryptography crypto,
            byte[] key, byte[] initializationVector)
        {
            Guard.CheckForNullArgument(crypto, nameof(crypto));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            Response result = new Response();

            if (httpRequest.Content == null)
            {
                return result;
            }

            string requestContent = await httpRequest.Content.ReadAsStringAsync().ConfigureAwait(false);

            result = HttpMessageExtensionHelper.TryEncryptBodyAsync(crypto, key, initializationVector, requestContent, out byte[] encryptedBody);

            if (result.Failed)
            {
                return result;
            }

            string mediaType = httpRequest.Content?.Headers?.ContentType?.MediaType;
            httpRequest.Content = new ByteArrayContent(encryptedBody);
            httpRequest.Content.Headers.ContentType = mediaType == null ? null : new MediaTypeHeaderValue(mediaType);

            return result;
        }

        /// <summary>
        /// Adds to the http request message an encrypted header.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="crypto">The crypto.</param>
        /// <param name="validationMessage">The validation message to encrypt.</param>
        /// <param name="key">The key.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        /// <returns>Result of the operation.</returns>
        public static Response AddEncryptedHeader(this HttpRequestMessage request, ICryptography crypto, IValidationMessage validationMessage,
            byte[] key, byte[] initializationVector)
        {
            Guard.CheckForNullArgument(crypto, nameof(crypto));
            Guard.CheckForNullArgument(validationMessage, nameof(validationMessage));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            Response result = HttpMessageExtensionHelper.TryGetEncryptedHeader(crypto, validationMessage, key, initializationVector, out byte[] encryptedHeader);

            if (result.Failed)
            {
                return result;
            }

            request.Headers.Add("Payload", Convert.ToBase64String(encryptedHeader));

            return result;
        }

        /// <summary>
        /// Adds to the http request message the initialization vector header wiched is base64 encoded.
        /// </summary>
        /// <param name="request">request.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        public static void AddInitializationVectorHeader(this HttpRequestMessage request, byte[] initializationVector)
        {
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            request.Headers.Add("IV", Convert.ToBase64String(initializationVector));
        }

        /// <summary>
        /// Gets the encrypted header from the request message.
        /// </summary>
        /// <param name="request">The request message.</param>
        /// <param name="encryptedHeader">The encrypted header outputted base64 encoded.</param>
        /// <returns>Result for exception occured and indicating if the operation failed or succeeded.</returns>
        public static Response TryGetEncryptedHeader(this HttpRequestMessage request, out byte[] encryptedHeader)
        {
            encryptedHeader = new byte[0];
            Response result = new Response();

            if (!request.Headers.TryGetValues("Payload", out var encryptedHeaders) || encryptedHeaders == null || encryptedHeaders.FirstOrDefault() == null)
            {
                result.SetErrorMessage("Failed to get the encrypted header from the request.");
                return result;
            }

            try
            {
                encryptedHeader = Convert.FromBase64String(encryptedHeaders.FirstOrDefault());
            }
            catch (FormatException)
            {
                result.SetErrorMessage("Failed to get the encrypted header from the request. The payload is not encoded in base64 as expected.");
                return result;
            }

            return result;
        }

        /// <summary>
        /// Gets the IV value from the IV header of the request message.
        /// </summary>
        /// <param name="request">The request message.</param>
        /// <param name="initializationVector">The initialization vector outputted.</param>
        /// <returns>Result for exception occured and indicating if the operation failed or succeeded.</returns>
        public static Response TryGetInitializationVectorHeader(this HttpRequestMessage request, out byte[] initializationVector)
        {
            initializationVector = new byte[0];
            Response result = new Response();

            if (!request.Headers.TryGetValues("IV", out var encryptedHeaders) || encryptedHeaders == null || encryptedHeaders.FirstOrDefault() == null)
            {
                result.SetErrorMessage("Failed to get the initialization vector header from the request.");
                return result;
            }

            try
            {
                initializationVector = Convert.FromBase64String(encryptedHeaders.FirstOrDefault());
            }
            catch (FormatException)
            {
                result.SetErrorMessage("Failed to get the initialization vector header from the request. The IV is not encoded in base64 as expected.");
                return result;
            }

            return result;
        }

        /// <summary>
        /// Gets the unitId from the request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="unitId">The unit id.</param>
        /// <returns>Result for exception occured, indicating if the operation failed or succeeded.</returns>
        public static Response TryGetUnitId(this HttpRequestMessage request, out Guid unitId)
        {
            Response result = new Response();
            unitId = Guid.Empty;
            string unitValue = "";

            try
            {
                unitValue = request.Headers.GetValues("UnitId").FirstOrDefault();
                if (!Guid.TryParse(unitValue, out unitId))
                {
                    result.SetErrorMessage($"Failed to parse the unitId '{unitValue}' for uri {request.RequestUri}");
                }

                return result;
            }
            catch (Exception)
            {
                result.SetErrorMessage($"Failed to get the unitId '{unitValue}' for uri {request.RequestUri}");
                return result;
            }
        }

        /// <summary>
        /// Gets the information for the serial number in the request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>Result for exception occured, indicating if the operation failed or succeeded.</returns>
        public static Response TryGetSerialNumber(this HttpRequestMessage request, out string serialNumber)
        {
            Response result = new Response();
            serialNumber = string.Empty;

            try
            {
                serialNumber = request.Headers.GetValues("SerialNumber").FirstOrDefault();
                return result;
            }
            catch (Exception)
            {
                result.SetErrorMessage($"Failed to get the serialNumber for uri {request.RequestUri}");
                return result;
            }
        }
    }
}
