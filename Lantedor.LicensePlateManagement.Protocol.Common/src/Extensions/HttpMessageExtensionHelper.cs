namespace Lantedor.LicensePlateManagement.Protocol.Common.Extensions
{
    #region Usings

    using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;
    using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
    using Lantedor.LicensePlateManagement.Protocol.Common.Security;

    #endregion

    /// <summary>
    /// Provides helpers as extensions for a <see cref="System.Net.Http.HttpRequestMessage"/> and <see cref="System.Net.Http.HttpResponseMessage"/>.
    /// </summary>
    public static class HttpMessageExtensionHelper
    {
        /// <summary>
        /// Tries to encrypt the specified body.
        /// </summary>
        /// <param name="crypto">The cryptography.</param>
        /// <param name="key">The key.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        /// <param name="body">The body.</param>
        /// <param name="encryptedBody">The encrypted body outputted.</param>
        /// <returns>Result in case of any exception.</returns>
        public static Response TryEncryptBodyAsync(ICryptography crypto, byte[] key, byte[] initializationVector, string body, out byte[] encryptedBody)
        {
            Guard.CheckForNullArgument(crypto, nameof(crypto));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            encryptedBody = new byte[0];
            Response result = new Response();

            if (string.IsNullOrEmpty(body))
            {
                return result;
            }

            if (!crypto.TryEncryptMessage(body, key, initializationVector, out encryptedBody))
            {
                result.SetErrorMessage("Failed to encrypt the body's request.");
            }

            return result;
        }
        /// <summary>
        /// Tries to add to the http message request or response an encrypted header.
        /// </summary>
        /// <param name="crypto">The cryptography.</param>
        /// <param name="validationMessage">The validation message to encrypt.</param>
        /// <param name="key">The key.</param>
        /// <param name="initializationVector">The initialization vector.</param>
        /// <param name="encryptedHeader">The encrypted header outputted.</param>
        /// <returns>Result in case of any exception.</returns>
        public static Response TryGetEncryptedHeader(ICryptography crypto, IValidationMessage validationMessage, byte[] key, byte[] initializationVector, out byte[] encryptedHeader)
        {
            Guard.CheckForNullArgument(crypto, nameof(crypto));
            Guard.CheckForNullArgument(validationMessage, nameof(validationMessage));
            Guard.CheckForNullOrEmptyArray(key, nameof(key));
            Guard.CheckForNullOrEmptyArray(initializationVector, nameof(initializationVector));

            encryptedHeader = new byte[0];
            ValidationMessage validationMessageValidation = new ValidationMessage();
            Response tryToEncrypt = validationMessage.TrySerialize(validationMessageValidation, out string serializedValidationMessage);

            if (tryToEncrypt.Failed)
            {
                return tryToEncrypt;
            }

            if (!crypto.TryEncryptMessage(serializedValidationMessage, key, initializationVector, out encryptedHeader))
            {
                tryToEncrypt.SetErrorMessage("Failed to encrypt the validation message header.");
            }

            return tryToEncrypt;
        }
    }
}
