/*
 * Marks a package as failed and closes out the matching execution. The package gets the Failed
 * status and the notification's reason. If the execution with the given id is among the loaded
 * ones, it is set to Failed with full progress and an end time. The changes are saved before a
 * PackageUpdatedNotification for the package is published. Unlike the started handler, this
 * handler publishes while the database context is still open.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Package
{
    /// <summary>
    /// Used to mark a package and its execution as failed in the database
    /// </summary>
    public class PackageFailedNotificationHandler : INotificationHandler<PackageFailedNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IMediator m_mediator;

        public PackageFailedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider,
            IMediator mediator)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
        }

        public async Task Handle(PackageFailedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // Executions and transfers are loaded eagerly so the execution can be searched in
                // memory below; the transfers are loaded but not changed here.
                var packageEntity =
                    await dbContext.PackageEntities
                        .Include(p => p.PackageExecutionEntities)
                        .Include(p => p.PackageTransferEntities)
                        .Where(t => t.PackageId == notification.EntityId)
                        .SingleOrDefaultAsync(cancellationToken)
                        .ConfigureAwait(false);

                if (packageEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound, "Failed to get package execution entity", notification);
                }

                packageEntity.Status = PackageStatus.Failed;
                packageEntity.FailureReason = notification.Reason;

                // A missing execution id is tolerated: the package is still marked failed and only
                // the execution update is skipped.
                var packageExecEntity = packageEntity.PackageExecutionEntities.FirstOrDefault(t => t.PackageExecutionId == notification.PackageExecutionId);
                if (packageExecEntity != null)
                {
                    // Progress is set to 100 regardless of the percentage already reached; for
                    // example, 40 becomes 100.
                    packageExecEntity.ProgressPercentage = 100;
                    packageExecEntity.EndTime = notification.TimeStampUtc;
                    packageExecEntity.Status = PackageExecutionStatus.Failed;
                }

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                var packageUpdatedNotification = new PackageUpdatedNotification
                {
                    EntityId = notification.EntityId
                };
                await m_mediator.Publish(packageUpdatedNotification, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
