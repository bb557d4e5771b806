/*
 * Exception that pairs a message with an InstallResult code, so install failures carry both
 * readable text and a code callers can branch on.
 */
using System;

namespace Sharp.Interfaces
{
    [Serializable]
    public class CertificateException : Exception
    {
        public InstallResult Result { get; protected set; }

        public CertificateException(string message, InstallResult result, Exception innerException) : base(message, innerException)
        {
            this.Result = result;
        }

        /// <summary>
        /// Passes null as the inner exception, leaving InnerException null.
        /// </summary>
        public CertificateException(string message, InstallResult result) : base(message, null)
        {
            this.Result = result;
        }
    }

}
