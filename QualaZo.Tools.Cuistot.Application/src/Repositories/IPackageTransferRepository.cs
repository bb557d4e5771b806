/*
 * Reads package transfer records, either one by its transfer identifier or all transfers of a
 * package.
 */
using QualaZo.Tools.Cuistot.Domain.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Repositories
{
    public interface IPackageTransferRepository
    {
        Task<PackageTransferModel> GetPackageTransferAsync(Guid packageTransferId);
        Task<IEnumerable<PackageTransferModel>> GetPackageTransfersAsync(Guid packageId);
    }
}
