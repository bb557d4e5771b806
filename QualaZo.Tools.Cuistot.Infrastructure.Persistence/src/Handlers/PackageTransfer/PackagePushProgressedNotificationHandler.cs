/*
 * Updates the progress percentage of an ongoing package push. Handle loads the transfer record
 * whose PackageTransferId equals the notification's EntityId, the id stored by the push-initiated
 * handler, overwrites ProgressPercentage with NewPercentage and saves.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.PackageTransfer
{
    using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
    using MediatR;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles recording of package push progress.
    /// </summary>
    public class PackagePushProgressedNotificationHandler : INotificationHandler<PackagePushProgressedNotification>
    {
        /// <summary>
        /// Provides the database context created for each Handle call.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// Creates a new instance of <see cref="PackagePushProgressedNotificationHandler" />.
        /// </summary>
        public PackagePushProgressedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        ///<inheritdoc/>
        public async Task Handle(PackagePushProgressedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                var transferEntity = await dbContext.PackageTransferEntities
                    .Where(t => t.PackageTransferId == notification.EntityId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (transferEntity is null)
                {
                    // Unlike the other handlers, an unknown transfer id ends the call without an
                    // error, so that progress update is dropped.
                    return;
                }

                // The value is stored as given, with no range check or comparison to earlier
                // progress.
                transferEntity.ProgressPercentage = notification.NewPercentage;
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
