/*
 * Copies package metadata from a verification notification onto the stored package row. Handle
 * builds a context, finds the package by the notification's EntityId, overwrites its name,
 * description, version, hot-fix flag and uninstall flag, and saves. Unlike the succeeded handler,
 * it publishes nothing afterwards.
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
    /// The <see cref="PackageVerifiedNotification"/> notification handler.
    /// </summary>
    public class PackageVerifiedNotificationHandler : INotificationHandler<PackageVerifiedNotification>
    {
        /// <summary>
        /// A new context is built from this for each call and disposed when Handle ends.
        /// </summary>
        private readonly Interfaces.IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// The default constructor.
        /// </summary>
        /// <param name="databaseContextProvider">The database context provider.</param>
        public PackageVerifiedNotificationHandler(Interfaces.IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        /// <inheritdoc />
        public async Task Handle(PackageVerifiedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // There is no Include, since only the package's own columns change.
                // SingleOrDefaultAsync returns null on no match and throws when several rows
                // match.
                var packageEntity = await dbContext.PackageEntities
                    .Where(package => package.PackageId == notification.EntityId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A missing package aborts with an EntityNotFound error, and no changes are saved.
                if (packageEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound,
                        "Failed to get package entity", notification);
                }

                // Each field is replaced by the notification's value exactly as given. The package
                // status is left untouched.
                packageEntity.Name = notification.Name;
                packageEntity.Description = notification.Description;
                packageEntity.Version = notification.Version;
                packageEntity.IsHotFix = notification.IsHotFix;
                packageEntity.CanBeUninstalled = notification.CanBeUninstalled;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
