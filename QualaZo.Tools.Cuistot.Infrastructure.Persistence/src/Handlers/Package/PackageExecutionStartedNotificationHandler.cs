/*
 * Records the start of a package execution. It marks the package as executing and creates an
 * execution row with zero progress and the notification's timestamp as its start time, saving both
 * in one SaveChangesAsync call. It then publishes a PackageUpdatedNotification for the same
 * package. The publish runs only after the context has been saved and disposed, so listeners see
 * the committed state, and a failed save publishes nothing.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
    /// Used to record a started package execution in the database
    /// </summary>
    public class PackageExecutionStartedNotificationHandler : INotificationHandler<PackageExecutionStartedNotification>
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IMediator m_mediator;

        public PackageExecutionStartedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider,
            IMediator mediator)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mediator = mediator;
        }

        public async Task Handle(PackageExecutionStartedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // SingleOrDefaultAsync throws if more than one package shares the id. With no
                // match it yields null, which leads to the EntityNotFound error below before
                // anything is changed.
                PackageEntity? packageEntity = await dbContext.PackageEntities
                    .Where(package => package.PackageId == notification.EntityId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (packageEntity == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound, "Failed to get package entity", notification);
                }

                packageEntity.Status = PackageStatus.Executing;

                // Progress starts at 0 and no EndTime is set here.
                PackageExecutionEntity executionEntity = new PackageExecutionEntity
                {
                    PackageExecutionId = notification.PackageExecutionId,
                    StartTime = notification.TimeStampUtc,
                    Status = PackageExecutionStatus.Executing,
                    ProgressPercentage = 0
                };
                await dbContext.PackageExecutionEntities.AddAsync(executionEntity, cancellationToken).ConfigureAwait(false);
                // Adding the new row to the package's collection is what relates it to this
                // package, while the AddAsync above makes the context track it as a new insert.
                packageEntity.PackageExecutionEntities.Add(executionEntity);

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            await m_mediator.Publish(new PackageUpdatedNotification
            {
                EntityId = notification.EntityId
            }, cancellationToken);
        }
    }
}
