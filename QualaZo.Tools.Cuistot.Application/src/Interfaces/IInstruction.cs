using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    /// <summary>
    /// Represents an instruction interface.
    /// </summary>
    public interface IInstruction
    {
        /// <summary>
        /// Describes the instruction.
        /// </summary>
        string Description { get; }
        /// <summary>
        /// An unique identifier associated
        /// to an instruction
        /// </summary>
        int EntityId { get; }

        /// <summary>
        /// CheckUpAsync method checks if given parameter are respecting the constraint dictated by the attribute.
        /// </summary>
        /// <param name="executionContext">An instruction execution context.</param>
        Task CheckupAsync(IInstructionExecutionContext executionContext);

        /// <summary>
        /// ExecuteAsync method executes the instruction  with given parameter.
        /// </summary>
        /// <param name="executionContext">An instruction execution context.</param>
        Task ExecuteAsync(IInstructionExecutionContext executionContext);
    }
}
