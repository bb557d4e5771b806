/*
 * Handles a request to start a package pull by passing its package id and URI to the download
 * service and awaiting that call. The handler returns nothing and keeps no state.
 */
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Package;

using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Handlers.Package
{
	public class PackageDownloadRequestHandler : AsyncRequestHandler<InitiatePackagePullRequest>
	{
		private readonly IPackageDownloadService m_packageDownloadService;

		public PackageDownloadRequestHandler(
			IPackageDownloadService packageDownloadService)
		{
			m_packageDownloadService = packageDownloadService;
		}

		protected override async Task Handle(InitiatePackagePullRequest request, CancellationToken cancellationToken)
		{
			// Any exception from the service is not caught here, so it reaches whoever sent the
			// request.
			await m_packageDownloadService.InitiateDownloadAsync(request.PackageId, request.Uri).ConfigureAwait(false);
		}
	}
}
