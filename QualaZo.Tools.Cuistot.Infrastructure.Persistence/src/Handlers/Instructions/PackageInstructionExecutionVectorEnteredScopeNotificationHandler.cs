/*
 * Pushes a named vector scope onto the scope path kept on a package execution's instruction
 * execution record. Handle loads the package execution by PackageExecutionId with its instruction
 * execution included, appends a dash plus the notification's Scope to CurrentScope and saves. The
 * exited-scope handler removes the same suffix again and the vector value handler matches vector
 * scopes against this path, so enter and exit notifications must arrive in nesting order.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Instructions
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using QualaZo.Tools.Cuistot.Application.Notifications.Package;
    using QualaZo.Tools.Cuistot.Common.Enumerations;
    using QualaZo.Tools.Cuistot.Common.Exceptions;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
    using MediatR;
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    /// Handles recording of package instruction execution entering vector scope.
    /// </summary>
    public class PackageInstructionExecutionVectorEnteredScopeNotificationHandler : INotificationHandler<PackageInstructionExecutionVectorEnteredScopeNotification>
    {
        /// <summary>
        /// Source of the database context created for each notification.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// Creates a new instance of <see cref="PackageInstructionExecutionVectorEnteredScopeNotificationHandler" />.
        /// </summary>
        public PackageInstructionExecutionVectorEnteredScopeNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        ///<inheritdoc/>
        public async Task Handle(PackageInstructionExecutionVectorEnteredScopeNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // The instruction execution is included because the scope string lives on it.
                var packageExecEntity = await dbContext.PackageExecutionEntities
                    .Include(e => e.PackageInstructionExecutionEntity)
                    .Where(t => t.PackageExecutionId == notification.PackageExecutionId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (packageExecEntity is null)
                {
                    // Without a package execution for the id there is no scope path to extend.
                    throw new ApiErrorException(ApiErrorType.DatabaseError, "Failed to get package execution entity", notification);
                }

                // New scope should be in form of "{InstructionIndex}-{Scope1}...-{ScopeN}".
                packageExecEntity.PackageInstructionExecutionEntity.CurrentScope += $"-{notification.Scope}";
                // Example: CurrentScope "3-outer" with Scope "inner" is saved as "3-outer-inner";
                // a null CurrentScope concatenates as empty and becomes "-inner".
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
