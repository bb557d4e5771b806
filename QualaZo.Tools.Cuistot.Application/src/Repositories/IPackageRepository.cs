using QualaZo.Tools.Cuistot.Domain.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Repositories
{
    /// <summary>
    /// Provides an interface to communicate with
    /// the data model that stores the state of
    /// the packages.
    /// </summary>
    public interface IPackageRepository
    {
        /// <summary>
        /// Checks if a package exists for a
        /// given identifier.
        /// </summary>
        /// <param name="packageId">An unique package identifier.</param>
        Task<bool> DoesPackageExistsAsync(Guid packageId);
        /// <summary>
        /// Retrieves a package from the
        /// repository.
        /// </summary>
        /// <param name="packageId"> A package unique identifier</param>
        /// <returns>a Managed package Model.</returns>
        Task<PackageModel> GetPackageAsync(Guid packageId);
        /// <summary>
        /// Retrieves all packages from the repository
        /// </summary>
        /// <returns>a Managed package Model.</returns>
        Task<IEnumerable<PackageModel>> GetPackagesAsync();
    }
}
