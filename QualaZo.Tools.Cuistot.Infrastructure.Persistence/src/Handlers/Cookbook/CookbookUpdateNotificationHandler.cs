/*
 * Applies new download and execution schedule times to an existing cookbook, then publishes
 * CookbookUpdatedNotification. The cookbook is found by CookbookId, changed and saved inside one
 * context. The notification is prepared there and published only after the context is disposed, so
 * listeners run without this handler's context still open.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Notifications.Cookbook;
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
        CookbookUpdateNotificationHandler : INotificationHandler<CookbookUpdateNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IDateTimeProvider m_dateTimeProvider;

        private readonly IMediator m_mediator;

        public CookbookUpdateNotificationHandler(IDatabaseContextProvider databaseContextProvider,
            IMediator mediator, IDateTimeProvider dateTimeProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
            m_dateTimeProvider = dateTimeProvider;
        }

        public async Task Handle(CookbookUpdateNotification notification,
            CancellationToken cancellationToken)
        {
            CookbookUpdatedNotification notificationToPublish;
            using (CuistotDbContext dbContext = m_databaseContextProvider.BuildContext())
            {
                // A missing cookbook raises ApiErrorException carrying the notification. If two
                // rows have the same id, SingleOrDefaultAsync throws.
                var entity = await dbContext.CookbookEntities
                        .Where(cookbook => cookbook.CookbookId == notification.EntityId)
                        .SingleOrDefaultAsync(cancellationToken)
                        .ConfigureAwait(false)
                    ?? throw new ApiErrorException(ApiErrorType.RepositoryOperation,
                        "Failed to update cookbook entity", notification);

                // Both times are copied as given, and no other field of the cookbook is touched.
                entity.ScheduledDownloadTimeUtc = notification.ScheduledDownloadTimeUtc;
                entity.ScheduledExecutionTimeUtc = notification.ScheduledExecutionTimeUtc;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                // The timestamp is the current clock reading, not a stored field, since a schedule
                // change sets no completion time. Publishing happens only after the save succeeds.
                notificationToPublish = new CookbookUpdatedNotification
                {
                    EntityId = entity.CookbookId,
                    TimeStampUtc = m_dateTimeProvider.UtcNow
                };
            }

            await m_mediator.Publish(notificationToPublish, cancellationToken);
        }
    }
}
