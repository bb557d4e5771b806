/*
 * Starts tracking a package push: sets the package to status code 2, creates a transfer record and
 * then announces that the package changed. Handle loads the package by PackageId with its transfer
 * records, builds a PackageTransferEntity with status code 1 and zero progress from the
 * notification's id, time stamp, temporary URI and file name, attaches it to the package and
 * saves. Only after the context is disposed does it publish a PackageUpdatedNotification through
 * the mediator, so subscribers see the saved state. The progressed handler later finds the
 * transfer by the same EntityId.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.PackageTransfer
{
    using QualaZo.Tools.Cuistot.Application.Notifications.Package;
    using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
    using QualaZo.Tools.Cuistot.Common.Enumerations;
    using QualaZo.Tools.Cuistot.Common.Exceptions;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
    using MediatR;
    using Microsoft.EntityFrameworkCore;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles recording of package push start.
    /// </summary>
    public class PackagePushInitiatedNotificationHandler : INotificationHandler<PackagePushInitiatedNotification>
    {
        /// <summary>
        /// Provides the database context used for the load and save.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        /// <summary>
        /// Used to raise the follow-up package update notification once the save has finished.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Creates a new instance of <see cref="PackagePushInitiatedNotificationHandler" />.
        /// </summary>
        public PackagePushInitiatedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider,
            IMediator mediator)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
        }

        ///<inheritdoc/>
        public async Task Handle(PackagePushInitiatedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // Transfers are included so the new record can be added to the loaded collection.
                var packageEntity = await dbContext.PackageEntities
                    .Include(package => package.PackageTransferEntities)
                    .Where(package => package.PackageId == notification.PackageId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (packageEntity is null)
                {
                    throw new ApiErrorException(ApiErrorType.DatabaseError, "Failed to get package entity", notification);
                }

                // The status is written as a bare number; the transfer below starts with its own
                // code 1.
                packageEntity.Status = 2;

                var transferEntity = new PackageTransferEntity
                {
                    PackageTransferId = notification.EntityId,
                    Status = 1,
                    StartTime = notification.TimeStampUtc,
                    LocalUri = notification.TemporaryUri,
                    OriginalFileName = notification.OriginalFileName,
                    ProgressPercentage = 0
                };

                // Tracked through the set and linked to the package through its collection, then
                // both changes go out in the one save that follows.
                await dbContext.PackageTransferEntities.AddAsync(transferEntity, cancellationToken).ConfigureAwait(false);
                packageEntity.PackageTransferEntities.Add(transferEntity);
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            // Runs outside the using block; if loading or saving threw, no update notification is
            // sent.
            await m_mediator.Publish(new PackageUpdatedNotification
            {
                EntityId = notification.PackageId
            }, cancellationToken);
        }
    }
}
