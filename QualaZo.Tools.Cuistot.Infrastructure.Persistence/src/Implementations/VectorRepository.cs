/*
 * Resolves a variable's value for a package execution. It loads the execution together with its
 * instruction-execution record and that record's vector values. It then returns the value of the
 * first vector whose name matches case-insensitively and whose scope passes the same scope check
 * used by the vector-value update handler, applied to the record's current scope.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers.Instructions;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Implementations
{
    public class VectorRepository : IVectorRepository
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;

        public VectorRepository(IDatabaseContextProvider databaseContextProvider)
        {
            m_databaseContextProvider = databaseContextProvider;
        }

        public async Task<string> GetVariableValueAsync(Guid packageExecutionId, string variableName)
        {
            using (CuistotDbContext db = m_databaseContextProvider.BuildContext())
            {
                PackageExecutionEntity? packExec = await db.PackageExecutionEntities.Include(packageExec => packageExec.PackageInstructionExecutionEntity)
                    .ThenInclude(instExec => instExec.VectorValueEntities)
                    .SingleOrDefaultAsync(entity => entity.PackageExecutionId == packageExecutionId)
                    .ConfigureAwait(false);

                // An unknown execution id throws EntityNotFound, while a known execution with no
                // matching variable returns null through the ?. operator.
                if (packExec == null)
                {
                    throw new ApiErrorException(ApiErrorType.EntityNotFound, "Failed to get package execution entity", packageExecutionId);
                }

                string currentScope = packExec.PackageInstructionExecutionEntity.CurrentScope;

                // When several vectors match, the first one in the loaded collection wins. For
                // example, vectors named "Count" and "COUNT" both match a lookup for "count".
                return packExec.PackageInstructionExecutionEntity.VectorValueEntities.FirstOrDefault(vector =>
                    string.Equals(vector.Name, variableName, StringComparison.OrdinalIgnoreCase) &&
                    PackageInstructionExecutionVectorValueUpdatedNotificationHandler.IsSameOrEnclosingScope(currentScope, vector.Scope)
                )?.Value;
            }
        }
    }
}
