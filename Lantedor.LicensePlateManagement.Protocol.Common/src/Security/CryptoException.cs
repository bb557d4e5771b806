namespace Lantedor.LicensePlateManagement.Protocol.Common.Security
{
    using System;

    /// <summary>
    /// This exception is for all crypto related error.
    /// </summary>
    public class CryptoException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CryptoException"/> class.
        /// </summary>
        /// <param name="message"> The message. </param>
        /// <param name="innerException"> The inner exception. </param>
        public CryptoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
