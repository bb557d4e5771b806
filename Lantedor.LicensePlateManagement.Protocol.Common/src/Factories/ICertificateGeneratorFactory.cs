/*
 * Declares returning a BouncyCastle X509V3CertificateGenerator for a subject name and a validity
 * window given as arguments.
 */
using System;
using Org.BouncyCastle.X509;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories
{
    public interface ICertificateGeneratorFactory
    {
        X509V3CertificateGenerator Create(string subjectName, DateTime validFrom, DateTime validTo);
    }
}
