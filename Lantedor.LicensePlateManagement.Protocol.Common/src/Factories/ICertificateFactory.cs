/*
 * Declares creating a certificate from a subject name, alongside settable ValidFrom and ValidTo
 * dates.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Factories
{
    public interface ICertificateFactory
    {
        DateTime ValidFrom { get; set; }

        DateTime ValidTo { get; set; }

        X509Certificate2 Create(string subjectName);
    }
}
