using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Interfaces
{
    /// <summary>
    /// Content the logic about a package structure.
    /// </summary>
    public interface IPackageManifestService
    {
        /// <summary>
        /// Remove the extracted payloads folder.
        /// </summary>
        Task CleanupPayloadsAsync(PackageManifestEntity manifest, string packageBasePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Extract the archive package.
        /// </summary>
        Task<PackageManifestEntity> ExtractPackageAsync(string sourcePackageArchivePath, string packageBasePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Extract the payloads file associated to a package manifest.
        /// </summary>
        void ExtractPayloads(PackageManifestEntity manifest, string packageBasePath);

        /// <summary>
        /// Extract the recipe files.
        /// </summary>
        void ExtractRecipes(PackageManifestEntity manifest, string packageBasePath);

        /// <summary>
        /// Extract the zombie file from recipe.
        /// </summary>
        void ExtractZombieFiles(PackageManifestEntity manifest, string packageBasePath);

        /// <summary>
        /// Get the manifest entity related to the extracted folder.
        /// </summary>
        Task<PackageManifestEntity> GetPackageManifest(string packageBasePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Save the package manifest into the manifest.json.
        /// </summary>
        Task SavePackageManifest(string packageBasePath, PackageManifestEntity manifest, CancellationToken cancellationToken = default);
    }
}
