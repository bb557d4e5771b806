/*
 * Replaces the portal's HTTPS certificate: it loads the user configuration, deletes any recorded
 * active certificate, generates a self-signed one, binds it to port 443, then saves its thumbprint
 * as active.
 */
using System;
using System.Diagnostics;

using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;

namespace CertificateInstallation
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var manager = new CertificateManager();
                var fileSystem = new FileSystem();
                var currentConfiguration = UserConfiguration.Load(fileSystem);
                // Skipped when no thumbprint is recorded, such as on a first install, so deletion
                // is never called with an empty value.
                if (!string.IsNullOrEmpty(currentConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint))
                {
                    manager.DeleteCertificate(currentConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint);
                }
                var certificate = manager.GenerateNewSelfSignedCertificate();
                manager.BindCertificateToPort(certificate.Thumbprint, 443);
                currentConfiguration.PortalSecurityConfiguration.ActiveCertificateThumbprint = certificate.Thumbprint;
                // Saved last, so a failed generation or binding leaves the stored thumbprint
                // unchanged.
                currentConfiguration.Save(fileSystem);
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occured: " + e);
                // Rethrowing ends the run with an error, so the success message below is never
                // printed.
                throw;
            }

            Console.WriteLine("Self Signed certificate generated");
            if (Debugger.IsAttached)
            {
                Console.ReadLine();
            }
        }
    }
}
