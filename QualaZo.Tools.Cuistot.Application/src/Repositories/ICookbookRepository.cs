using QualaZo.Tools.Cuistot.Domain.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Repositories
{
    /// <summary>
    /// Provides an interface to communicate with
    /// the data model that stores the state of
    /// the cookbooks.
    /// </summary>
    public interface ICookbookRepository
    {
        Task<bool> CanCookbookBeCanceledAsync(Guid cookbookId);
        Task<bool> CanCookbookDownloadRescheduledAsync(Guid cookbookId, DateTimeOffset newSchedule);
        Task<bool> CanCookbookExecutionRescheduledAsync(Guid cookbookId, DateTimeOffset newSchedule);
        Task<bool> CanPackageBeAddedAsync(Guid cookbookId, Guid packageId);
        Task<bool> CanPackageBeRemovedAsync(Guid cookbookId, Guid packageId);
        /// <summary>
        /// Checks if a cookbook exists
        /// within the system.
        /// </summary>
        /// <param name="cookbookId">A cookbook unique identifier</param>
        /// <returns>True if the cookbook exists.</returns>
        Task<bool> DoesCookbookExistAsync(Guid cookbookId);

        /// <summary>
        /// Gets a cookbook described by
        /// its unique identifier.
        /// </summary>
        /// <param name="cookbookId">A cookbook unique identifier</param>
        /// <returns>A Managed Cookbook Model</returns>
        Task<CookbookModel> GetCookbookAsync(Guid cookbookId);

        /// <summary>
        /// Gets all the cookbooks saved in the
        /// repository.
        /// </summary>
        /// <returns>A collection of cookbook models.</returns>
        Task<IEnumerable<CookbookModel>> GetCookbooksAsync();
    }
}
