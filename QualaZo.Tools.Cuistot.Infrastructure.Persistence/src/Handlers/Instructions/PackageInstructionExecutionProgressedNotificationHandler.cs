/*
 * Stores the running progress of the current instruction of a package execution. Handle loads the
 * package execution by PackageExecutionId with its instruction execution included, copies the
 * notification's InstructionId and NewProgress onto that record and saves both fields in one
 * SaveChangesAsync call. It follows the same load, check, update and save pattern as the started
 * and finished handlers, which set other fields of the same record.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Instructions
{
    using QualaZo.Tools.Cuistot.Application.Notifications.Package;
    using QualaZo.Tools.Cuistot.Common.Enumerations;
    using QualaZo.Tools.Cuistot.Common.Exceptions;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
    using MediatR;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles recording of package instruction execution progress.
    /// </summary>
    public class PackageInstructionExecutionProgressedNotificationHandler : INotificationHandler<PackageInstructionExecutionProgressedNotification>
    {
        /// <summary>
        /// Provider of the database context built in each Handle call.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// Creates a new instance of <see cref="PackageInstructionExecutionProgressedNotificationHandler" />.
        /// </summary>
        public PackageInstructionExecutionProgressedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        ///<inheritdoc/>
        public async Task Handle(PackageInstructionExecutionProgressedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // Loading the instruction execution eagerly lets both assignments below run
                // without another query.
                var packageExecEntity = await dbContext.PackageExecutionEntities
                    .Include(e => e.PackageInstructionExecutionEntity)
                    .Where(t => t.PackageExecutionId == notification.PackageExecutionId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (packageExecEntity is null)
                {
                    // Thrown when no package execution has this id, so progress for an unknown
                    // execution is not silently dropped.
                    throw new ApiErrorException(ApiErrorType.DatabaseError, "Failed to get package execution entity", notification);
                }

                // The notification's InstructionId is written into CurrentInstructionIndex; both
                // fields are last-write-wins with no range check.
                packageExecEntity.PackageInstructionExecutionEntity.CurrentInstructionIndex = notification.InstructionId;
                packageExecEntity.PackageInstructionExecutionEntity.CurrentInstructionProgress = notification.NewProgress;
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
