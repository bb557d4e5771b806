/*
 * Holds a server Uri and a certificate thumbprint, both as settable strings.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Common.Models
{
    public interface IServerInformation
    {
        string Uri { get; set; }
        string CertificateThumbprint { get; set; }
    }
}
