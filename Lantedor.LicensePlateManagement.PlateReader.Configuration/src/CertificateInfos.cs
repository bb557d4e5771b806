/*
 * Plain data holder for a certificate or certificate request; its ToString builds a short
 * multi-line text of the subject, issuer and validity period.
 */
using System;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public class CertificateInfos
    {
        public bool Active { get; set; }
        public string Algorithm { get; set; }
        public string FriendlyName { get; set; }
        public bool IsSelfSigned { get; set; }
        public bool IsRequest { get; set; }
        public string Issuer { get; set; }
        public string Pem { get; set; }
        public string Subject { get; set; }
        public string Thumbprint { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }

        public override string ToString()
        {
            // Subject is printed first even though Issuer is argument {0}; each line ends with a
            // non-breaking-space entity and a carriage return.
            return string.Format("Subject: {1}&nbsp;\rIssuer: {0}&nbsp;\rActivation: {2}&nbsp;\rExpiration: {3}", Issuer, Subject, ValidFrom, ValidTo);
        }
    }
}
