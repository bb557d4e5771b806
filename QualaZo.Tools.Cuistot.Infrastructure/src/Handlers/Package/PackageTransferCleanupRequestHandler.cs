/*
 * Handles a cleanup request by forwarding its package transfer ids to the upload service in a
 * single call. It returns no result and publishes no notification.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Handlers.Package
{
	public class PackageTransferCleanupRequestHandler : AsyncRequestHandler<CleanupPackageTransferRequest>
	{
		#region Member Declarations...
		private readonly IPackageUploadService m_packageUploadService;
		#endregion

		#region Constructors...
		public PackageTransferCleanupRequestHandler(IPackageUploadService packageUploadService)
		{
			m_packageUploadService = packageUploadService;
		}
		#endregion
		#region Request Implementations...
		protected override async Task Handle(CleanupPackageTransferRequest request, CancellationToken cancellationToken)
		{
			// The whole id collection is passed on unchanged, with no filtering or checking here.
			await m_packageUploadService.CleanupUploads(request.PackageTransferIds).ConfigureAwait(false);
		}
		#endregion
	}
}
