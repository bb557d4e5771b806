/*
 * Stores the latest progress of a package pull. Handle loads the transfer by EntityId, writes the
 * notification's percentage onto it and saves. Neither the package status nor the transfer status
 * is touched.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.PackageTransfer
{
    /// <summary>
    /// The <see cref="PackagePullProgressedNotification"/> notification handler.
    /// </summary>
    public class PackagePullProgressedNotificationHandler : INotificationHandler<PackagePullProgressedNotification>
    {
        /// <summary>
        /// Used to build a fresh context for each Handle call.
        /// </summary>
        private readonly Interfaces.IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="databaseContextProvider">The database context provider.</param>
        public PackagePullProgressedNotificationHandler(Interfaces.IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        /// <inheritdoc />
        public async Task Handle(PackagePullProgressedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // There is no Include, because only the transfer row changes. SingleOrDefaultAsync
                // returns null on no match and throws on several.
                var transferEntity = await dbContext.PackageTransferEntities
                    .Where(package => package.PackageTransferId == notification.EntityId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // An unknown transfer id throws EntityNotFound before anything is written.
                if (transferEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound,
                        "Failed to get package transfer entity", notification);
                }

                // The value is stored as given and is not clamped to 0–100. A lower value replaces
                // a higher one, for example 40 after 70 leaves 40.
                transferEntity.ProgressPercentage = notification.NewPercentage;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
