/*
 * The contract that HttpApi implements: binding takes a certificate or its hex thumbprint,
 * IsPortBound returns the thumbprint through an out string, and unbinding needs only the port.
 */
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Certificates
{
    public interface IHttpApi
    {
        void BindCertificate(X509Certificate2 x509Certificate2, uint port, bool requireClientCertificate = false);
        void BindCertificate(string x509Certificate2Thumbprint, uint port, bool requireClientCertificate = false);
        bool IsPortBound(uint sourcePort, out string certificateThumbprint);
        void UnbindCertificate(uint port);
    }
}
