/*
 * Cancels a package push in two steps. It deletes the transfer's upload file, then publishes a
 * canceled notification carrying the transfer id and the current UTC time from the injected clock.
 */
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;

using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Handlers.Package
{
	public class PackagePushCancelRequestHandler : AsyncRequestHandler<CancelPackagePushRequest>
	{
		private readonly IMediator m_mediator;
		private readonly IDateTimeProvider m_dateTimeProvider;
		private readonly IPackageUploadService m_packageUploadService;

		public PackagePushCancelRequestHandler(
			IMediator mediator,
			IDateTimeProvider dateTimeProvider,
			IPackageUploadService packageUploadService)
		{
			m_mediator = mediator;
			m_dateTimeProvider = dateTimeProvider;
			m_packageUploadService = packageUploadService;
		}

		protected override async Task Handle(CancelPackagePushRequest request, CancellationToken cancellationToken)
		{
			// The deletion comes first, so a failing delete throws before any notification goes
			// out. The transfer's repository record is not touched by this handler.
			await m_packageUploadService.DeleteUploadAsync(request.PackageTransferId).ConfigureAwait(false);
			// Subscribers hear of the cancel only after the file delete request has completed.
			await m_mediator.Publish(
				new PackagePushCanceledNotification {
					EntityId = request.PackageTransferId,
					TimeStampUtc = m_dateTimeProvider.UtcNow })
				.ConfigureAwait(false);
		}
	}
}
