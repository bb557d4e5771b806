/*
 * Supplies the certificate used for package signatures, loading it on first request and caching it
 * for the life of the provider. The source depends on configuration read once at construction: a
 * file path when the override flag is set, otherwise a certificate embedded in this assembly.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Common.Helpers;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using Microsoft.Extensions.Options;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using ConfigurationValueObject = QualaZo.Tools.Cuistot.Domain.ValueObjects.Configuration;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Implementations
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ConfigurationValueObject m_config;
        /// <summary>
        /// Stays null until PackageSignatureCertificate is first read; after that the same instance
        /// is returned.
        /// </summary>
        private X509Certificate2 m_publicCertificate;

        public X509Certificate2 PackageSignatureCertificate
        {
            get 
            {
                if (m_publicCertificate == null)
                {
                    m_publicCertificate = GetPublicCertificate();
                }

                return m_publicCertificate;
            }
        }

        public CertificateProvider(IOptions<ConfigurationValueObject> configOptions)
        {
            m_config = configOptions.Value;
        }

        private X509Certificate2 GetPublicCertificate()
        {
            // When the override is on, only the configured file path is used and the embedded
            // certificate is never loaded.
            if (m_config.OverridePublicSignature)
            {
                return CertificateHelper.GetCertificateFromFile(m_config.OverridePublicSignatureCertificatePath, null);
            }
            
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name must match the embedded resource exactly, so moving or renaming
            // the file or the namespace breaks this lookup.
            return CertificateHelper.GetCertificateFromResources(assembly, "QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Resources.LantedorSignPublic.cer", null);
        }
    }
}
