/*
 * Exception for a certificate that could not be found; it keeps the thumbprint that was looked up
 * in Thumbprint and has no inner exception.
 */
using System;

namespace Sharp.Interfaces
{
    [Serializable]
    public class CertificateNotFoundException : Exception
    {
        public string Thumbprint { get; protected set; }

        public CertificateNotFoundException(string message, string thumbprint) : base(message, null)
        {
            this.Thumbprint = thumbprint;
        }
    }
}
