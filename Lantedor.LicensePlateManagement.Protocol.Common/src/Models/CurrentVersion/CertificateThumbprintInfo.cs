using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Data structure representing information that needs to be transmitted between the unit and the server for sending the certificate thumbprint.
    /// </summary>
    public class CertificateThumbprintInfo
    {
        /// <summary>
        /// Thumbprint of the certificate.
        /// </summary>
        public string CertificateThumbprint { get; set; }
    }

    /// <summary>
    /// Protocol certificate thumbprint response.
    /// </summary>
    public sealed class CertificateThumbprintResponse : IResponse
    {
        /// <summary>
        /// Error message received if the request failed.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// If the request failed or not.
        /// </summary>
        public bool Failed { get; set; }

        /// <summary>
        /// Http response code error if failed
        /// </summary>
        public int HttpErrorCode { get; set; }
    }
}
