/*
 * Contract for package handling: expanding an archive into a package manifest, retrieving a
 * package's parsed recipe of a given recipe type, and cleaning up a set of packages.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface IPackageService
    {
        /// <summary>
        /// The recipe comes back as a section, so callers get the whole instruction tree and not a
        /// flat list.
        /// </summary>
        Task<IInstructionSection> RetrieveRecipe(Guid packageId, RecipeType type, CancellationToken cancellationToken = default);

        Task<PackageManifestModel> ExpandPackageArchiveAsync(string archivePath, Guid packageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Every operation here also accepts an optional cancellation token.
        /// </summary>
        Task CleanupPackagesAsync(System.Collections.Generic.IEnumerable<Guid> packages, CancellationToken cancellationToken = default);
    }
}
