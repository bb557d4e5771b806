/*
 * Declares installing and removing a certificate in a chosen store name and location, plus an
 * UninstallAll method that takes no arguments.
 */
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Certificates
{
    public interface ICertificateManager
    {
        void Install(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation);
        void Uninstall(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation);
        void UninstallAll();
    }
}
