/*
 * Installs X509 certificates into a named certificate store and removes them, keeping track of
 * those this instance itself added so UninstallAll can take out just those. Every store change
 * goes through ModifyStore, which opens the store read-write, runs the change and closes the store
 * even if the change throws. Install looks for the thumbprint first, so a certificate already
 * present is neither added again nor recorded.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Common.Certificates
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using Lantedor.LicensePlateManagement.Protocol.Common.Models;
    using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

    #endregion

    /// <summary>
    /// Provides an implementation of the <see cref="ICertificateManager"/> to install and uninstall a certificate on a store.
    /// </summary>
    public class CertificateManager : ICertificateManager
    {
        /// <summary>
        /// Holds only certificates that Install actually added; the public Uninstall does not take
        /// entries out of this list, so UninstallAll will try to remove them again.
        /// </summary>
        private readonly List<InstalledCertificate> m_installedCertificates = new List<InstalledCertificate>();

        /// <summary>
        /// Installs the specified certificate.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        /// <param name="storeName">Name of the store.</param>
        /// <param name="storeLocation">The store location.</param>
        public void Install(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            Guard.CheckForNullArgument(cert, nameof(cert));

            // Set inside the store callback and left false when the thumbprint is already present,
            // so a preexisting certificate is never recorded and UninstallAll leaves it in the
            // store.
            var added = false;
            ModifyStore(storeName, storeLocation, store =>
            {
                if (IsCertificateInStore(store, cert))
                {
                    return;
                }

                store.Add(cert);
                added = true;
            });

            if (!added)
            {
                return;
            }

            m_installedCertificates.Add(new InstalledCertificate
            {
                Certificate = cert,
                StoreLocation = storeLocation,
                StoreName = storeName
            });
        }

        /// <summary>
        /// Uninstalls the specified certificate.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        /// <param name="storeName">Name of the store.</param>
        /// <param name="storeLocation">The store location.</param>
        public void Uninstall(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            // Wraps the arguments in the same record shape that Install stores, so one private
            // Uninstall serves both this call and UninstallAll.
            var installedCert = new InstalledCertificate
            {
                Certificate = cert,
                StoreLocation = storeLocation,
                StoreName = storeName
            };
            Uninstall(installedCert);
        }

        /// <summary>
        /// Uninstall all the certificates installed using this certificate manager instance.
        /// </summary>
        public void UninstallAll()
        {
            foreach (var cert in m_installedCertificates)
            {
                Uninstall(cert);
            }

            // Runs only after every removal has returned; if one throws, the list keeps all its
            // entries.
            m_installedCertificates.Clear();
        }

        private static void Uninstall(InstalledCertificate installedCertificate)
        {
            ModifyStore(installedCertificate.StoreName, installedCertificate.StoreLocation, store =>
            {
                store.Remove(installedCertificate.Certificate);
            });
        }

        private static void ModifyStore(StoreName storeName, StoreLocation storeLocation, Action<X509Store> storeModification)
        {
            var store = new X509Store(storeName, storeLocation);
            try
            {
                // ReadWrite is needed for both Add and Remove.
                store.Open(OpenFlags.ReadWrite);
                storeModification(store);
            }
            finally
            {
                store.Close();
            }
        }

        private static bool IsCertificateInStore(X509Store store, X509Certificate2 cert)
        {
            // Matches by thumbprint with validOnly false, so expired or untrusted certificates
            // still count as present.
            return store.Certificates.Find(X509FindType.FindByThumbprint, cert?.Thumbprint ?? string.Empty, false).Count > 0;
        }
    }
}
