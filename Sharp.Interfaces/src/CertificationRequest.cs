/*
 * Holds the subject and address fields for GenerateCertificateSigningRequest; each property stays
 * null until a caller sets it, including the IPv6Addresses array.
 */
namespace Sharp.Interfaces
{
    public class CertificationRequest
    {
        public string CountryCode { get; set; }
        public string IPv4Address { get; set; }
        public string[] IPv6Addresses { get; set; }
        public string Locality { get; set; }
        public string Organization { get; set; }
        public string OrganizationUnit { get; set; }
        public string ServerName { get; set; }
        public string State { get; set; }
    }
}
