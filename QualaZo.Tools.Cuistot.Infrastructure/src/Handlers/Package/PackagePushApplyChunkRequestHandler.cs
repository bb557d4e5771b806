/*
 * Applies one chunk of a pushed package, then announces the new progress. The upload service
 * writes the chunk and returns a percentage. That value is published as a progress notification
 * for the transfer, stamped with the injected clock's UTC time.
 */
using System.Threading;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;

using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Handlers.Package
{
	public class PackagePushApplyChunkRequestHandler : AsyncRequestHandler<ApplyChunkPackagePushRequest>
	{
		private readonly IMediator m_mediator;
		private readonly IDateTimeProvider m_dateTimeProvider;
		private readonly IPackageUploadService m_packageUploadService;

		public PackagePushApplyChunkRequestHandler(
			IMediator mediator,
			IDateTimeProvider dateTimeProvider,
			IPackageUploadService packageUploadService)
		{
			m_mediator = mediator;
			m_dateTimeProvider = dateTimeProvider;
			m_packageUploadService = packageUploadService;
		}

		protected override async Task Handle(ApplyChunkPackagePushRequest request, CancellationToken cancellationToken)
		{
			// If this call throws, for example because the transfer has no repository record, the
			// method stops here and no progress notification is published.
			var currentProgress = await m_packageUploadService.AddChunkAsync(request.PackageTransferId, request.Offset, request.Data).ConfigureAwait(false);
			// The publish is awaited with the request's cancellation token, so the handler
			// finishes only after the publish completes.
			await
				m_mediator.Publish(new PackagePushProgressedNotification
				{
					EntityId = request.PackageTransferId,
					NewPercentage = currentProgress,
					TimeStampUtc = m_dateTimeProvider.UtcNow
				}, cancellationToken)
				.ConfigureAwait(false);
		}
	}
}
