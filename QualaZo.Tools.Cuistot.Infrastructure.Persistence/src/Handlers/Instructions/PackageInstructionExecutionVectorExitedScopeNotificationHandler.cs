/*
 * Pops the innermost scope from a package execution's scope path when a vector leaves that scope.
 * Handle loads the package execution with its instruction execution, checks that CurrentScope ends
 * with a dash plus the notification's Scope, cuts that suffix off and saves the shorter path. It
 * undoes one append made by the entered-scope handler, so exits must name the scopes in reverse
 * order of entry.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Instructions
{
    using System;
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
    /// Handles recording of package instruction execution exiting vector scope.
    /// </summary>
    public class PackageInstructionExecutionVectorExitedScopeNotificationHandler : INotificationHandler<PackageInstructionExecutionVectorExitedScopeNotification>
    {
        /// <summary>
        /// Provides the database context built for each Handle call.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// Creates a new instance of <see cref="PackageInstructionExecutionVectorExitedScopeNotificationHandler" />.
        /// </summary>
        public PackageInstructionExecutionVectorExitedScopeNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        ///<inheritdoc/>
        public async Task Handle(PackageInstructionExecutionVectorExitedScopeNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // The instruction execution is loaded with it since CurrentScope is read and
                // rewritten below.
                var packageExecEntity = await dbContext.PackageExecutionEntities
                    .Include(e => e.PackageInstructionExecutionEntity)
                    .Where(t => t.PackageExecutionId == notification.PackageExecutionId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (packageExecEntity is null)
                {
                    // Raised when the package execution id is unknown, before the scope path is
                    // inspected.
                    throw new ApiErrorException(ApiErrorType.DatabaseError, "Failed to get package execution entity", notification);
                }

                // The leading dash makes exiting "inner" match only a whole trailing segment such
                // as "-inner", not a path ending like "3-winner".
                var exitScopePrefix = $"-{notification.Scope}";
                var currentScope = packageExecEntity.PackageInstructionExecutionEntity.CurrentScope;

                // Only the innermost segment can be removed, compared case-insensitively; exiting
                // an outer scope while an inner one is still open fails here.
                if (!packageExecEntity.PackageInstructionExecutionEntity.CurrentScope.EndsWith(exitScopePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApiErrorException(ApiErrorType.InstructionLogicError, "Cannot exit a scope that is not entered yet.", notification);
                }

                // Because the suffix match was just confirmed with the same comparison, this finds
                // the trailing occurrence. Example: "3-outer-inner" with "-inner" gives index 7.
                var scopeEndIndex = currentScope.LastIndexOf(exitScopePrefix, StringComparison.OrdinalIgnoreCase);

                // Substring(0, 7) of "3-outer-inner" yields "3-outer", restoring the path from
                // before the matching enter.
                var newScope = currentScope.Substring(0, scopeEndIndex);

                // New scope should be in form of "{InstructionIndex}-{Scope1}...-{ScopeN}".
                packageExecEntity.PackageInstructionExecutionEntity.CurrentScope = newScope;
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
