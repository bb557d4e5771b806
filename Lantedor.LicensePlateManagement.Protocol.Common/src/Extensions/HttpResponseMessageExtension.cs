namespace Lantedor.LicensePlateManagement.Protocol.Common.Extensions
{
    #region Usings

    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;
    using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
    using Lantedor.LicensePlateManagement.Protocol.Common.Security;

    #endregion

    /// <summary>
    /// Provides helpers as extensions for a <see cref="HttpResponseMessage"/>.
    /// </summary>
    public static class HttpResponseMessageExtension
    {
        /// <summary>
        /// Encrypts the response for this instance of the HTTP request message.
        /// </summary>
        /// <param name="httpResponse">The HTTP response.</param>
        /// <param name="crypto">The crypto.</param>
        /// <param name="key">The key.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        /// <returns>Result of the operation.</returns>
        /// <exception cref="System.ArgumentNullException"> if any of the parameters are null.</exception>
        /// <exception cref="System.ArgumentException"> if any of the parameters are invalid.</exception>
        public static async Task<Response> EncryptBodyAsync(this HttpResponseMessage httpResponse, ICryptography crypto,
            byte[] key, byte[] initializationVector)
        {
            Guard.CheckForNullArgument(crypto, nameof(crypto));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            Response result = new Response();

            if (httpResponse.Content == null)
            {
                return result;
            }

            string requestContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            result = HttpMessageExtensionHelper.TryEncryptBodyAsync(crypto, key, initializationVector, requestContent, out byte[] encryptedBody);

            if (result.Failed)
            {
                return result;
            }

            httpResponse.Content = new ByteArrayContent(encryptedBody);

            return result;
        }

        /// <summary>
        /// Gets the body from the http response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The body as bytes.</returns>
        public static async Task<byte[]> GetBodyAsync(this HttpResponseMessage response)
        {
            if (response.Content == null)
            {
                return new byte[0];
            }

            var body = await response.Content.ReadAsByteArrayAsync();

            return body;
        }

        /// <summary>
        /// Adds to the http request or response message an encrypted header.
        /// </summary>
        /// <param name="httpResponse">The HTTP response.</param>
        /// <param name="crypto">The crypto.</param>
        /// <param name="validationMessage">The validation message to encrypt.</param>
        /// <param name="key">The key.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        /// <returns>Result of the operation.</returns>
        /// <exception cref="System.ArgumentNullException"> if any of the parameters are null.</exception>
        public static Response AddEncryptedHeader(this HttpResponseMessage httpResponse, ICryptography crypto, IValidationMessage validationMessage,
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

            httpResponse.Headers.Add("Payload", Convert.ToBase64String(encryptedHeader));

            return result;
        }

        /// <summary>
        /// Sets the unauthorized http response message.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>Http message with the error.</returns>
        public static HttpResponseMessage SetUnauthorizedHttpResponseMessage(string errorMessage)
        {
            Guard.CheckForEmptyString(errorMessage, nameof(errorMessage));

            HttpResponseMessage httpResponseMessageError = new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                ReasonPhrase = errorMessage,
                Content = new StringContent(errorMessage)
            };

            return httpResponseMessageError;
        }

        /// <summary>
        /// Gets the encrypted header from the request message.
        /// </summary>
        /// <param name="httpResponse">The response message.</param>
        /// <param name="encryptedHeader">The encrypted header outputted.</param>
        /// <returns>Result for exception occured and indicating if the operation failed or succeeded.</returns>
        public static Response TryGetEncryptedHeader(this HttpResponseMessage httpResponse, out byte[] encryptedHeader)
        {
            encryptedHeader = new byte[0];
            Response result = new Response();

            if (!httpResponse.Headers.TryGetValues("Payload", out var encryptedHeaders) || encryptedHeaders == null || encryptedHeaders.FirstOrDefault() == null)
            {
                result.SetErrorMessage("Unable to get the payload header from the response.");
                return result;
            }

            try
            {
                encryptedHeader = Convert.FromBase64String(encryptedHeaders.FirstOrDefault());
            }
            catch (FormatException)
            {
                result.SetErrorMessage("Unable to decode the payload header from the response.");
            }

            return result;
        }
    }
}
