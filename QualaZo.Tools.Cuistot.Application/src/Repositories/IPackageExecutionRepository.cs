using QualaZo.Tools.Cuistot.Domain.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Repositories
{
    /// <summary>
    /// Exposes a repository interfaces to deal with storing package executions data.
    /// </summary>
    public interface IPackageExecutionRepository
    {
        /// <summary>
        /// Gets a package execution described
        /// by its unique identifier.
        /// </summary>
        /// <param name="packageExecutionId">A package execution unique identifier.</param>
        /// <returns>A package execution model.</returns>
        Task<PackageExecutionModel> GetPackageExecutionAsync(Guid packageExecutionId);

        /// <summary>
        /// Gets a package's executions.
        /// </summary>
        /// <param name="packageId">A package unique identifier.</param>
        /// <returns>A list of package executions.</returns>
        Task<IEnumerable<PackageExecutionModel>> GetPackageExecutionsAsync(Guid packageId);
    }
}
