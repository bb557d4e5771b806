/*
 * Marks a cookbook as canceled when the cancel notification arrives, asks for each of its packages
 * to be cleaned up, and announces the change. The order is fixed. First the cookbook is saved,
 * then one CleanupPackageRequest per package is sent and awaited in turn, and only after that is
 * CookbookUpdatedNotification published. All of this happens while the database context is still
 * open.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Cookbook
{
    public class
        CookbookCanceledNotificationHandler : INotificationHandler<CookbookCanceledNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IDateTimeProvider m_dateTimeProvider;

        private readonly IMediator m_mediator;

        public CookbookCanceledNotificationHandler(IDatabaseContextProvider databaseContextProvider,
            IMediator mediator, IDateTimeProvider dateTimeProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
            m_dateTimeProvider = dateTimeProvider;
        }

        public async Task Handle(CookbookCanceledNotification notification,
            CancellationToken cancellationToken)
        {
            using (CuistotDbContext dbContext = m_databaseContextProvider.BuildContext())
            {
                // Include is needed to fill PackageEntities; without it the cleanup loop below
                // would see an empty list. A missing cookbook raises ApiErrorException, and
                // SingleOrDefaultAsync throws if more than one row has the id.
                CookbookEntity entity = await dbContext.CookbookEntities
                        .Include(cookbook => cookbook.PackageEntities)
                        .Where(cookbook => cookbook.CookbookId == notification.EntityId)
                        .SingleOrDefaultAsync(cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new ApiErrorException(ApiErrorType.RepositoryOperation,
                        "Failed to retrieve cookbook entity", notification);

                entity.Canceled = true;
                entity.CompletionTimeUtc = m_dateTimeProvider.UtcNow;

                // The cancel is committed before any cleanup runs. If a cleanup request throws,
                // the cookbook stays canceled, the packages after it get no request, and no update
                // is published.
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                foreach (PackageEntity packageEntity in entity.PackageEntities)
                    await m_mediator.Send(new CleanupPackageRequest {PackageId = packageEntity.PackageId});

                // The timestamp reuses the completion time just saved, so listeners see the same
                // instant as the stored row.
                var notificationToPublish = new CookbookUpdatedNotification
                {
                    EntityId = entity.CookbookId,
                    TimeStampUtc = entity.CompletionTimeUtc
                };
                await m_mediator.Publish(notificationToPublish, cancellationToken);
            }
        }
    }
}
