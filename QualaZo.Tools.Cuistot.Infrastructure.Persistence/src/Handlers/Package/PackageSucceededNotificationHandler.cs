/*
 * Marks a package execution as finished and its package as installed, then announces the package
 * change. Handle builds a fresh context, loads the execution and its package by the notification's
 * PackageExecutionId, updates both rows and saves. Only after the context is disposed does it
 * publish a PackageUpdatedNotification carrying the package id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Package
{
    /// <summary>
    /// The <see cref="PackageSucceededNotification"/> notification handler.
    /// </summary>
    public class PackageSucceededNotificationHandler : INotificationHandler<PackageSucceededNotification>
    {
        /// <summary>
        /// Builds a new context for each Handle call, and the context lives only inside the using
        /// block.
        /// </summary>
        private readonly Interfaces.IDatabaseContextProvider m_databaseContextProvider;
        private readonly IMediator m_mediator;

        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="databaseContextProvider">The database context provider.</param>
        /// <param name="mediator">The mediator.</param>
        public PackageSucceededNotificationHandler(Interfaces.IDatabaseContextProvider databaseContextProvider, IMediator mediator)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
        }

        /// <inheritdoc />
        public async Task Handle(PackageSucceededNotification notification, CancellationToken cancellationToken)
        {
            // Declared outside the using block so it can still be published after the context is
            // disposed.
            PackageUpdatedNotification packageUpdatedNotification;
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // The Include is needed because the package row is updated too.
                // SingleOrDefaultAsync yields null when no execution matches and throws if more
                // than one does.
                var executionEntity = await dbContext.PackageExecutionEntities
                    .Include(p => p.PackageEntity)
                    .Where(t => t.PackageExecutionId == notification.PackageExecutionId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // An unknown execution id aborts with an EntityNotFound error before anything is
                // changed.
                if (executionEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound,
                        "Failed to get package execution entity", notification);
                }

                // Clearing FailureReason keeps no stale reason from an earlier failure once the
                // package is installed.
                executionEntity.PackageEntity.Status = (int)EPackageStatus.Installed;
                executionEntity.PackageEntity.FailureReason = null;
                // The end time is taken from the notification's timestamp, not from the clock at
                // handling time.
                executionEntity.EndTime = notification.TimeStampUtc;
                executionEntity.Status = (int)EPackageExecutionStatus.Complete;
                executionEntity.ProgressPercentage = 100;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                packageUpdatedNotification = new PackageUpdatedNotification
                {
                    EntityId = executionEntity.PackageEntity.PackageId
                };
            }

            // This runs only after SaveChangesAsync has completed, so the update is already saved
            // when subscribers run. If the lookup or the save throws, nothing is published.
            await m_mediator.Publish(packageUpdatedNotification, cancellationToken);
        }
    }
}
