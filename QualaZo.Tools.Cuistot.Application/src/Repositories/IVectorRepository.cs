/*
 * Reads a stored variable's string value, scoped to one package execution.
 */
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Repositories
{
    public interface IVectorRepository
    {
        Task<string> GetVariableValueAsync(Guid packageExecutionId,string variableName);
    }
}
