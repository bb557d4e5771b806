/*
 * Starts tracking a package pull. Handle loads the package by PackageId together with its
 * transfers and marks it Transferring. It then appends a new in-progress transfer row built from
 * the notification and saves both changes in one SaveChangesAsync call. The transfer id comes from
 * the notification's EntityId rather than being generated here, so the progress, pulled and cancel
 * handlers, which look transfers up by that id, find this row.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.PackageTransfer
{
    /// <summary>
    /// The <see cref="PackagePullInitiatedNotification"/> notification handler.
    /// </summary>
    public class PackagePullInitiatedNotificationHandler : INotificationHandler<PackagePullInitiatedNotification>
    {
        /// <summary>
        /// Used to build a fresh context for each Handle call.
        /// </summary>
        private readonly Interfaces.IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="databaseContextProvider">The database context provider.</param>
        public PackagePullInitiatedNotificationHandler(Interfaces.IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        /// <inheritdoc />
        public async Task Handle(PackagePullInitiatedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // The lookup uses PackageId, while EntityId becomes the new transfer's id.
                var packageEntity = await dbContext.PackageEntities
                    .Include(package => package.PackageTransferEntities)
                    .Where(package => package.PackageId == notification.PackageId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // If the package is missing, no transfer row is created.
                if (packageEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound,
                        "Failed to get package entity", notification);
                }

                packageEntity.Status = (int)EPackageStatus.Transferring;

                // EndTime is left unset here, and the completed and cancelled handlers fill it
                // later. Progress starts at 0, and LocalUri holds the temporary location until the
                // pulled handler replaces it.
                var transferEntity = new PackageTransferEntity
                {
                    Status = (int)EPackageTransferStatus.InProgress,
                    StartTime = notification.TimeStampUtc,
                    LocalUri = notification.TemporaryUri,
                    OriginalFileName = notification.OriginalFileName,
                    ProgressPercentage = 0,
                    PackageTransferId = notification.EntityId
                };
                // Adding the row to the loaded collection makes EF Core track it as added and link
                // it to this package when saving.
                packageEntity.PackageTransferEntities.Add(transferEntity);

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
