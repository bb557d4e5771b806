/*
 * Carries a certificate request text together with its subject name; it has no behaviour of its
 * own.
 */
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public class CertificateRequest
    {


        #region Public Methods

        public string Request { get; set; }
        public string Subject { get; set; }
        #endregion
    }
}
