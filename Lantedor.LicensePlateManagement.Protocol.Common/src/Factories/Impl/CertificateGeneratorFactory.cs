using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories.Impl
{
    /// <summary>
    /// Implementation of the ICertificateGeneratorFactory interface.
    /// </summary>
    public class CertificateGeneratorFactory : ICertificateGeneratorFactory
    {
        private readonly SecureRandom m_secureRandom;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="secureRandom">An instance of the BouncyCastle SecureRandom class.</param>
        public CertificateGeneratorFactory(SecureRandom secureRandom)
        {
            Guard.CheckForNullArgument(secureRandom, nameof(secureRandom));

            m_secureRandom = secureRandom;
        }

        /// <summary>
        /// Configure and create a X509V3CertificateGenerator.
        /// </summary>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="validFrom">The certificate validity date inclusive lower bound.</param>
        /// <param name="validTo">The certificate validity date inclusive upper bound.</param>
        /// <returns>An initialized X509V3CertificateGenerator.</returns>
        public X509V3CertificateGenerator Create(string subjectName, DateTime validFrom, DateTime validTo)
        {
            Guard.CheckForEmptyString(subjectName, nameof(subjectName));

            if (validFrom > validTo)
            {
                throw new ArgumentException($"Invalid certificate time interval (from: {validFrom}, to: {validTo})");
            }

            var certificateGenerator = new X509V3CertificateGenerator();

            var serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), m_secureRandom);
            certificateGenerator.SetSerialNumber(serialNumber);

            X509Name subjectDN = CreateName(subjectName);
            certificateGenerator.SetSubjectDN(subjectDN);
            certificateGenerator.SetIssuerDN(subjectDN);

            certificateGenerator.SetNotBefore(validFrom);
            certificateGenerator.SetNotAfter(validTo);

            return certificateGenerator;
        }

        private static X509Name CreateName(string name)
        {
            return new X509Name($"{"C=CA"},{"CN=" + name}");
        }
    }
}
