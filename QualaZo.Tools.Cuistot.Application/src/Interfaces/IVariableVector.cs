using QualaZo.Tools.Cuistot.Application.Models.Variable;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    /// <summary>
    /// A encapsulation of a variable
    /// name and variable value
    /// </summary>
    /// <typeparam name="T">The vector's encapsulated type</typeparam>
    public interface IVariableVector<T>
    {
        /// <summary>
        /// Indicate the value of the parameter
        /// at time of speification
        /// </summary>
        string ValueAtRest { get; }
        VectorSpec VectorSpec { get; }
        T GetAtRestValue();
        Task<T> GetValueAsync(IInstructionExecutionContext instructionExecutionContext);
        string SerializeValue(T value);
    }
}
