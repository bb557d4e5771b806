/*
 * Completes a package push and announces the package change. Handle loads the transfer by EntityId
 * with its package, marks the package Available and the transfer Complete, and records the end
 * time, full progress and final local location. It saves, then publishes a
 * PackageUpdatedNotification with the package id after the context is disposed. The row updates
 * match the pulled handler, and only the publish is added.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.PackageTransfer
{
    /// <summary>
    /// The <see cref="PackagePushedNotification"/> notification handler.
    /// </summary>
    public class PackagePushedNotificationHandler : INotificationHandler<PackagePushedNotification>
    {
        /// <summary>
        /// Used to build a fresh context for each Handle call, disposed before publishing.
        /// </summary>
        private readonly Interfaces.IDatabaseContextProvider m_databaseContextProvider;
        /// <summary>
        /// Used only to publish the follow-up notification once saving has succeeded.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="databaseContextProvider">The database context provider.</param>
        /// <param name="mediator">The mediator.</param>
        public PackagePushedNotificationHandler(Interfaces.IDatabaseContextProvider databaseContextProvider,
            IMediator mediator)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public async Task Handle(PackagePushedNotification notification, CancellationToken cancellationToken)
        {
            // Declared outside the using block so it can be published after the context is
            // disposed.
            PackageUpdatedNotification packageUpdatedNotification;
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // The Include is required, since the package status is changed and its id is read
                // for the notification. SingleOrDefaultAsync throws if several transfers share the
                // id.
                var transferEntity = await dbContext.PackageTransferEntities
                    .Include(package => package.PackageEntity)
                    .Where(package => package.PackageTransferId == notification.EntityId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A missing transfer aborts before any change, and nothing is published.
                if (transferEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound,
                        "Failed to get package transfer entity", notification);
                }

                // The package becomes Available together with the transfer reaching Complete, in
                // the same save.
                transferEntity.PackageEntity.Status = (int)EPackageStatus.Available;
                transferEntity.Status = (int)EPackageTransferStatus.Complete;
                // The end time comes from the notification's timestamp, not from the clock when
                // this runs.
                transferEntity.EndTime = notification.TimeStampUtc;
                transferEntity.ProgressPercentage = 100;
                // Overwrites any earlier location with the final one given by the notification.
                transferEntity.LocalUri = notification.LocalUri;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                // Only the package id is carried, so subscribers must load current state
                // themselves.
                packageUpdatedNotification = new PackageUpdatedNotification
                {
                    EntityId = transferEntity.PackageEntity.PackageId
                };
            }

            // This runs only after the save completed, so if the lookup or the save throws, no
            // notification is sent.
            await m_mediator.Publish(packageUpdatedNotification, cancellationToken);
        }
    }
}
