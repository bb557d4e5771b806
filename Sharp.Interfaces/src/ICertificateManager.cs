/*
 * Declares the certificate-handling contract: the InstallResult codes and one interface whose
 * members create, look up, store, export, bind and delete X509Certificate2 objects. Certificates
 * are addressed either by a CertificateType, which comes from the imported configuration
 * namespace, or by a thumbprint string. Failures during installation are reported through
 * InstallResult, which CertificateException also carries.
 */
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Sharp.Interfaces
{
    /// <summary>
    /// NoError is listed first, so it has the value 0; default(InstallResult) and any unassigned
    /// field of this type therefore read as NoError.
    /// </summary>
    public enum InstallResult
    {
        NoError,
        WrongFile,
        CertificateAlreadyInstalled,
        AcceptCSRFailed,
        NoCorrespondingSigningRequestFound,
        CertificateAuthorityNotTrusted,
        CouldNotGenerateRequest
    }

    public interface ICertificateManager
    {
        /// <summary>
        /// The two overloads pick the target store either through a CertificateType or directly
        /// through a StoreName.
        /// </summary>
        void AddCertificateToStore(X509Certificate2 certificate, CertificateType certificateType);
        void AddCertificateToStore(X509Certificate2 certificate, StoreName storeName);
        bool BindCertificateToPort(string thumbprint, uint httpPort);
        void DeleteCertificate(string thumbprint);
        void DeleteSigningRequest(string thumbprint);
        string ExportCertificateToDisk(X509Certificate2 certificateWithPrivateKey, CertificateType certificateType);
        void FixCertificateExportOnDisk();
        void FixCertificateMissingOnDisk(X509Certificate2 certificate);
        X509Certificate2 FixCertificateMissingFromStore(string thumbprint);
        void GenerateCertificateSigningRequest(CertificationRequest csr);
        X509Certificate2 GenerateCloudUpdateCertificate(string macAddress);
        X509Certificate2 GenerateNewSelfSignedCertificate();
        X509Certificate2 GenerateSelfSignedCertificate(SelfSignedCertificationRequest request);
        /// <summary>
        /// These overloads differ only in their parameter types, so any new overload taking one
        /// string, or a CertificateType plus a bool, would clash with an existing signature.
        /// </summary>
        X509Certificate2 GetCertificate(CertificateType certificateType, bool fromStoreOnly);
        X509Certificate2 GetCertificate(string thumbprint);
        X509Certificate2 GetRootCertificate(string thumbprint);
        X509Certificate2 GetCertificateBySubjectName(string subjectName);
        byte[] GetCertificateContent(CertificateType certificateType, bool fromStoreOnly);
        byte[] GetCertificateContent(string thumbprint);
        X509Certificate2 GetCertificateFromFile(CertificateType certificateType);
        X509Certificate2 GetCertificateFromFile(string thumbprint);
        CertificateInfos GetCertificateInfos(CertificateType certificateType, bool fromStoreOnly);
        List<CertificateInfos> GetCertificateRequests();
        X509Certificate2 GetDriverCertificate();
        List<CertificateInfos> GetServerAuthenticationCertificates();
        /// <summary>
        /// The outcome comes back twice: as the return value and as a CertificateException, whose
        /// Result also holds an InstallResult. C# requires every implementation to assign the out
        /// parameter on each return path.
        /// </summary>
        InstallResult InstallSignedCertificate(byte[] certificate, out CertificateException certificateException);
        bool IsCertificateInStore(StoreName storeName, string thumbprint);
        void RemoveCertificate(X509Certificate2 certificate, CertificateType certificateType);
        void RenameCertificateFile(CertificateType certificateType, string thumbprint);
        bool RequestForKeyExists(X509Certificate2 pendingCertificate);
    }
}
