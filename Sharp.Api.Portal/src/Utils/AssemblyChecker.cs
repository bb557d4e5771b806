/*
 * Returns true for a certificate whose subject is null or lacks the case-sensitive substring
 * CN=Microsoft Corporation, and false otherwise.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    public class AssemblyChecker : IAssemblyChecker
    {
        public bool ShouldBeRetained(X509Certificate certificate)
        {
            return (certificate.Subject == null || !certificate.Subject.Contains("CN=Microsoft Corporation"));
        }

    }
}
