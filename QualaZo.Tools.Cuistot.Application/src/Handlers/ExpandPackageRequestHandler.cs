/*
 * Expands a package archive into a manifest. The package's transfers are loaded, the most recent
 * successful one is picked, and its LocalUri is passed to the package service for expansion.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class ExpandPackageRequestHandler : IRequestHandler<ExpandPackageRequest, PackageManifestModel>
    {
        private readonly IPackageService m_packageArchiveService;
        private readonly IPackageTransferRepository m_packageTransferRepository;

        public ExpandPackageRequestHandler(IPackageTransferRepository packageTransferRepository,
            IPackageService packageArchiveService)
        {
            m_packageTransferRepository = packageTransferRepository;
            m_packageArchiveService = packageArchiveService;
        }

        public async Task<PackageManifestModel> Handle(ExpandPackageRequest request, CancellationToken cancellationToken)
        {
            var packageTransfers = (await m_packageTransferRepository.GetPackageTransfersAsync(request.PackageId).ConfigureAwait(false));

            // Sorting ascending by EndTime and taking the last successful entry selects the latest
            // successful transfer. For example, with transfers ending at 10:00 (successful), 11:00
            // (failed) and 12:00 (successful), the 12:00 transfer is chosen. OrderBy is stable, so
            // when EndTimes tie the entry that came later in the repository's order wins.
            var packageTransferModel = packageTransfers.OrderBy(transfer => transfer.EndTime)
                .LastOrDefault(transfer => transfer.Status == TransferStatus.Successful);

            // This branch is reached both when there are no transfers and when none of them
            // succeeded.
            if (packageTransferModel == null)
            {
                throw new ApiErrorException(ApiErrorType.EntityNotFound, "Could not determine a valid package transfer entity. Entity not found.");
            }

            return await m_packageArchiveService.ExpandPackageArchiveAsync(packageTransferModel.LocalUri, request.PackageId, cancellationToken).ConfigureAwait(false);
        }
    }
}
