/*
 * Exposes one X509 certificate, the package signature certificate, through a read-only property.
 */
using System.Security.Cryptography.X509Certificates;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface ICertificateProvider
    {
        X509Certificate2 PackageSignatureCertificate { get; }
    }
}
