/*
 * Holds the settings that AddDomainLayer binds from the CuistotCore configuration section: package
 * transfer, storage and cache paths, and the signature override options.
 */
namespace QualaZo.Tools.Cuistot.Domain.ValueObjects
{
    public class Configuration
    {
        public string PackageUploadTransferPath { get; set; }

        public string PackageDownloadTransferPath { get; set; }

        public string PackageStoragePath { get; set; }

        public string PackageCachePath { get; set; }

        public bool ExtractZombieFiles { get; set; }

        public bool OverridePublicSignature { get; set; }
        public string OverridePublicSignatureCertificatePath { get; set; }
    }
}
