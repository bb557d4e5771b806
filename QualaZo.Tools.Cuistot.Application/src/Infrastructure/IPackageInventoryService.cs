/*
 * Contract for reading the cached package inventory, adding one inventory item, and checking
 * whether a set of dependencies is satisfied.
 */
using QualaZo.Tools.Cuistot.Domain.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    public interface IPackageInventoryService
    {
        Task<PackageInventoryCacheModel> GetPackageInventoryAsync();
        Task AddItemAsync(PackageInventoryModel item);
        /// <summary>
        /// Dependencies map a string key to a string value, and the answer is a single yes or no
        /// for the whole set.
        /// </summary>
        Task<bool> HasDependenciesNeededAsync(Dictionary<string, string> dependencies);
    }
}
