/*
 * Returns the package with the requested ID straight from the repository. No existence check is
 * made here, so a missing ID is handled by the repository.
 */
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class GetPackageRequestHandler : IRequestHandler<GetPackageRequest, PackageModel>
    {
        private readonly IPackageRepository m_packageRepository;

        public GetPackageRequestHandler(IPackageRepository packageRepository)
        {
            m_packageRepository = packageRepository;
        }
        
        public async Task<PackageModel> Handle(GetPackageRequest request, CancellationToken cancellationToken)
        {
            return await m_packageRepository.GetPackageAsync(request.PackageId).ConfigureAwait(false);
        }
    }
}
