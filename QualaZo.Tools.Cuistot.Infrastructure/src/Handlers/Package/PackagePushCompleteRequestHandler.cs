/*
 * Completes a package push by telling the upload service that the transfer with the request's id
 * is done. It then publishes a notification carrying that transfer id, the current UTC time and
 * the local URI the upload service returned.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Handlers.Package
{
	public class PackagePushCompleteRequestHandler : AsyncRequestHandler<CompletePackagePushRequest>
	{
		#region Member Declarations...
		private readonly IMediator m_mediator;
		private readonly IDateTimeProvider m_dateTimeProvider;
		private readonly IPackageUploadService m_packageUploadService;
		#endregion

		#region Constructors...
		public PackagePushCompleteRequestHandler(IMediator mediator
			, IDateTimeProvider dateTimeProvider
			, IPackageUploadService packageUploadService)
		{
			m_mediator = mediator;
			m_dateTimeProvider = dateTimeProvider;
			m_packageUploadService = packageUploadService;
		}
		#endregion

		#region Request Implementations...
		protected override async Task Handle(CompletePackagePushRequest request, CancellationToken cancellationToken)
		{
			// This must finish before publishing, because the notification carries the returned
			// URI; if it throws, no notification is published and the exception reaches the
			// caller.
			var localUri = await m_packageUploadService.UploadDoneAsync(request.PackageTransferId).ConfigureAwait(false);
			// The timestamp comes from the injected provider rather than from the system clock.
			await m_mediator.Publish(new PackagePushedNotification
			{
				EntityId = request.PackageTransferId,
				TimeStampUtc = m_dateTimeProvider.UtcNow,
				LocalUri = localUri
			}).ConfigureAwait(false);
		}
		#endregion
	}
}
