/*
 * Starts a package push by drawing a new transfer id and asking the upload service to create an
 * upload of the requested size. It then publishes a push-initiated notification and returns
 * whatever the repository holds for the new transfer id. If creation or publishing throws, a
 * failure notification keyed by the package id, not the transfer id, is published and the
 * exception is rethrown.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Handlers.Package
{
	public class PackagePushRequestHandler : IRequestHandler<InitiatePackagePushRequest, PackageTransferModel>
	{
		#region Member Declarations...

		private readonly IMediator m_mediator;
		private readonly IDateTimeProvider m_dateTimeProvider;
		private readonly IUniqueIdProvider m_uniqueIdProvider;
		private readonly IPackageTransferRepository m_transferRepository;
		private readonly IPackageUploadService m_packageUploadService;

		#endregion

		#region Constructors...
		public PackagePushRequestHandler(IMediator mediator
			, IDateTimeProvider dateTimeProvider
			, IUniqueIdProvider uniqueIdProvider
			, IPackageTransferRepository transferRepository
			, IPackageUploadService packageUploadService)
		{
			m_mediator = mediator;
			m_dateTimeProvider = dateTimeProvider;
			m_uniqueIdProvider = uniqueIdProvider;
			m_transferRepository = transferRepository;
			m_packageUploadService = packageUploadService;
		}
		#endregion

		#region Request Implementations...
		public async Task<PackageTransferModel> Handle(InitiatePackagePushRequest request, CancellationToken cancellationToken)
		{
			// The id is drawn outside the try, so the same value is used for the upload, the
			// notification and the final lookup.
			var packageTransferId = m_uniqueIdProvider.NewId;

			try
			{
				var temporaryUri = await m_packageUploadService.CreateUploadAsync(packageTransferId, request.Size).ConfigureAwait(false);

				await m_mediator.Publish(new PackagePushInitiatedNotification
				{
					EntityId = packageTransferId,
					TemporaryUri = temporaryUri,
					TimeStampUtc = m_dateTimeProvider.UtcNow,
					ExpectedSize = request.Size,
					PackageId = request.PackageId,
					OriginalFileName = request.OriginalFileName
				}, cancellationToken).ConfigureAwait(false);
			}
			catch (ApiErrorException e)
			{
				// ApiErrorException is caught first so its Description is reported; the general
				// clause below would otherwise catch it and report Message instead.
				await m_mediator.Publish(new PackageFailedNotification
				{
					EntityId = request.PackageId,
					TimeStampUtc = m_dateTimeProvider.UtcNow,
					Reason = e.Description
				}, cancellationToken).ConfigureAwait(false);
				// A bare throw keeps the original stack trace, so the caller still sees the
				// failure after the notification goes out.
				throw;
			}
			catch (Exception e)
			{
				// Any other exception reports its Message; if publishing this notification itself
				// throws, that exception replaces the original one.
				await m_mediator.Publish(new PackageFailedNotification
				{
					EntityId = request.PackageId,
					TimeStampUtc = m_dateTimeProvider.UtcNow,
					Reason = e.Message
				}, cancellationToken).ConfigureAwait(false);
				throw;
			}

			// This lookup is reached only when both creation and publishing succeeded, and because
			// it sits outside the try, its own errors publish no failure notification.
			return await m_transferRepository.GetPackageTransferAsync(packageTransferId).ConfigureAwait(false);
		}
		#endregion
	}
}
