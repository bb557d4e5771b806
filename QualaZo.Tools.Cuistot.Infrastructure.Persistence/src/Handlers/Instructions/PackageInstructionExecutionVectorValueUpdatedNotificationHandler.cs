/*
 * Stores the latest value of a named vector for a package execution, resolving the name against
 * the current scope path. Handle loads the package execution with its instruction execution and
 * all of its vector values, then looks for a vector with the same name, compared
 * case-insensitively, whose scope is the current scope or one enclosing it. A match has its value
 * overwritten; otherwise a new vector is created at the current innermost scope.
 * IsSameOrEnclosingScope decides the enclosing test on the dash-separated paths written by the
 * entered and exited scope handlers.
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
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
    using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
    using MediatR;
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    /// Handles recording of vector value updates.
    /// </summary>
    public class PackageInstructionExecutionVectorValueUpdatedNotificationHandler : INotificationHandler<PackageInstructionExecutionVectorValueUpdatedNotification>
    {
        /// <summary>
        /// Source of the database context built for each notification.
        /// </summary>
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        /// <summary>
        /// Creates a new instance of <see cref="PackageInstructionExecutionVectorValueUpdatedNotificationHandler" />.
        /// </summary>
        public PackageInstructionExecutionVectorValueUpdatedNotificationHandler(
            IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        ///<inheritdoc/>
        public async Task Handle(PackageInstructionExecutionVectorValueUpdatedNotification notification, CancellationToken cancellationToken)
        {
            using (var dbContext = m_databaseContextProvider.BuildContext())
            {
                // ThenInclude brings in every stored vector value so the lookup below runs in
                // memory over the loaded collection.
                var packageExecEntity = await dbContext.PackageExecutionEntities
                    .Include(packageExec => packageExec.PackageInstructionExecutionEntity)
                    .ThenInclude(instExec => instExec.VectorValueEntities)
                    .Where(entity => entity.PackageExecutionId == notification.PackageExecutionId)
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (packageExecEntity is null)
                {
                    throw new ApiErrorException(ApiErrorType.DatabaseError, "Failed to get package execution entity", notification);
                }

                var currentScope = packageExecEntity.PackageInstructionExecutionEntity.CurrentScope;

                // When both an outer and an inner scope hold the same name, whichever comes first
                // in the loaded collection is updated.
                var currentVector = packageExecEntity.PackageInstructionExecutionEntity.VectorValueEntities.FirstOrDefault(
                    vector => String.Equals(vector.Name, notification.VectorName, StringComparison.OrdinalIgnoreCase)
                    && IsSameOrEnclosingScope(currentScope, vector.Scope));

                if (currentVector is null)
                {
                    // The new vector takes the innermost current path, so after that scope is
                    // exited a lookup from "3-outer" no longer finds a vector scoped
                    // "3-outer-inner".
                    var newVectorValueEntity = new PackageInstructionExecutionVectorValueEntity
                    {
                        Name = notification.VectorName,
                        Scope = currentScope,
                        Value = notification.Value
                    };

                    // Added both to the set and to the navigation collection, which ties it to
                    // this instruction execution before the single save.
                    dbContext.PackageInstructionExecutionVectorValueEntities.Add(newVectorValueEntity);
                    packageExecEntity.PackageInstructionExecutionEntity.VectorValueEntities.Add(newVectorValueEntity);
                }
                else
                {
                    currentVector.Value = notification.Value;
                }

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true when scope is a case-insensitive prefix of currentScope ending on a name
        /// boundary. Example with currentScope "3-outer-inner": scope "3-outer" is true because the
        /// next character is a dash, while "3-out" is false because 't' and 'e' are both name
        /// characters. An empty scope encloses everything; neither argument may be null.
        /// </summary>
        internal static bool IsSameOrEnclosingScope(string currentScope, string scope)
        {
            if (!currentScope.StartsWith(scope, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (scope.Length == 0 || currentScope.Length == scope.Length)
            {
                return true;
            }

            // The boundary holds if either the last character of scope or the following character
            // of currentScope is not a letter, digit or underscore, so "3-" encloses "3-x" while
            // "3" does not enclose "31-x".
            return !IsScopeNameChar(scope[scope.Length - 1]) || !IsScopeNameChar(currentScope[scope.Length]);
        }

        /// <summary>
        /// Letters, digits and underscore form scope names; any other character, such as the dash,
        /// separates segments.
        /// </summary>
        private static bool IsScopeNameChar(char c)
        {
            return Char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
