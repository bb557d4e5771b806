/*
 * Stores the latest progress percentage of one package execution. Each
 * PackageExecutionProgressedNotification published through MediatR opens a fresh database context,
 * finds the execution row by its id, overwrites its percentage and saves. No further notification
 * is published afterwards.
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
    /// Used to update package execution progress in the database
    /// </summary>
    public class PackageExecutionProgressedNotificationHandler : INotificationHandler<PackageExecutionProgressedNotification>
    {
        /// <summary>
        /// Builds a new database context for each notification, so the handler keeps no context of
        /// its own between calls.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        public PackageExecutionProgressedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        public async Task Handle(PackageExecutionProgressedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                var packageExecEntity =
                    await dbContext.PackageExecutionEntities
                        .Where(t => t.PackageExecutionId == notification.PackageExecutionId)
                        .SingleOrDefaultAsync(cancellationToken)
                        .ConfigureAwait(false);

                // An unknown execution id is an error rather than a no-op, so progress for an
                // execution that has no row reaches the publisher as an EntityNotFound
                // ApiErrorException and nothing is saved.
                if (packageExecEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound, "Failed to get package execution entity", notification);
                }

                // The value is written exactly as given, with no range check and no comparison to
                // the previous percentage.
                packageExecEntity.ProgressPercentage = notification.NewProgress;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
