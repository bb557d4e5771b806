using System.Security.Cryptography.X509Certificates;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models
{
    /// <summary>
    /// The response type for certificate queries on the server.
    /// </summary>
    public class InstalledCertificate
    {
        /// <summary>
        /// Serialized certificate, containing the certificate data without the private key information.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// The store name of the installed certificate.
        /// </summary>
        public StoreName StoreName { get; set; }

        /// <summary>
        /// The store location of the installed certificate.
        /// </summary>
        public StoreLocation StoreLocation { get; set; }
    }
}
