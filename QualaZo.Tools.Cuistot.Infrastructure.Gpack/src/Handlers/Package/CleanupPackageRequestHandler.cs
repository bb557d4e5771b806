using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Handlers.Package
{
    /// <summary>
    /// Removes the expanded files of a package (archive and run-time payloads), as for a finished cookbook.
    /// </summary>
    public class CleanupPackageRequestHandler : AsyncRequestHandler<CleanupPackageRequest>
    {
        private readonly IPackageService m_packageService;

        public CleanupPackageRequestHandler(IPackageService packageService)
        {
            m_packageService = packageService;
        }

        protected override Task Handle(CleanupPackageRequest request, CancellationToken cancellationToken)
        {
            return m_packageService.CleanupPackagesAsync(new[] { request.PackageId }, cancellationToken);
        }
    }
}
