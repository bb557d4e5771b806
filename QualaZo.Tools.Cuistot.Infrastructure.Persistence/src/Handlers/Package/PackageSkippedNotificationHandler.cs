/*
 * Marks a package as skipped. The package gets the Skipped status and the notification's reason,
 * and its execution and transfer collections are emptied before saving. Unlike the failed handler,
 * this handler publishes no PackageUpdatedNotification.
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
    /// Used to mark a package as skipped in the database
    /// </summary>
    public class PackageSkippedNotificationHandler : INotificationHandler<PackageSkippedNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        public PackageSkippedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        public async Task Handle(PackageSkippedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // Both collections are loaded with Include because Clear on an unloaded navigation
                // would have nothing tracked to remove, and the existing executions and transfers
                // would stay related.
                var packageEntity =
                    await dbContext.PackageEntities
                        .Include(p => p.PackageExecutionEntities)
                        .Include(p => p.PackageTransferEntities)
                        .Where(t => t.PackageId == notification.EntityId)
                        .SingleOrDefaultAsync(cancellationToken)
                        .ConfigureAwait(false);

                if (packageEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound, "Failed to get package entity", notification);
                }

                packageEntity.Status = PackageStatus.Skipped;
                // The skip reason is stored in the same FailureReason property that a failed
                // package uses.
                packageEntity.FailureReason = notification.Reason;

                // Clearing the collections severs the package's links to its executions and
                // transfers. Whether EF Core deletes those rows or only clears their foreign key
                // follows from the relationship configuration in the model.
                packageEntity.PackageExecutionEntities.Clear();
                packageEntity.PackageTransferEntities.Clear();

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
