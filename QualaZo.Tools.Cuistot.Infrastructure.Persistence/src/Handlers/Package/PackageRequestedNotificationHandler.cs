/*
 * Adds a newly requested package to an existing cookbook. The cookbook is looked up by the
 * notification's CookbookId, and the notification itself is mapped to a new PackageEntity through
 * AutoMapper. The entity is then attached to the cookbook's package collection and inserted on
 * save.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Package
{
    /// <summary>
    /// Used to add a requested package to its cookbook in the database
    /// </summary>
    public class PackageRequestedNotificationHandler : INotificationHandler<PackageRequestedNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IMapper m_mapper;

        public PackageRequestedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider,
            IMapper mapper)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mapper = mapper;
        }

        public async Task Handle(PackageRequestedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                CookbookEntity? cookbookEntity = await dbContext.CookbookEntities
                    .Where(cookbook => cookbook.CookbookId == notification.CookbookId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A missing cookbook is reported as EntityInsertionFailed rather than
                // EntityNotFound, and nothing is written.
                if (cookbookEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityInsertionFailed, "Failed to update cookbook entity", notification);
                }

                // Which notification fields reach the entity depends on the AutoMapper
                // configuration for this pair of types; no other values are set here.
                PackageEntity packageEntity = m_mapper.Map<PackageEntity>(notification);

                // Adding through the cookbook's collection relates the package to that cookbook;
                // no DbSet Add call is made.
                cookbookEntity.PackageEntities.Add(packageEntity);

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
