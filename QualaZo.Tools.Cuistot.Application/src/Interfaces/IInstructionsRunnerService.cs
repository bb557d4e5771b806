using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    /// <summary>
    /// An interface that is used
    /// to execute a recipe or
    /// a cookbook
    /// </summary>
    public interface IInstructionsRunnerService
    {
        /// <summary>
        /// Executes a Recipe or a Cookbook
        /// </summary>
        /// <remarks>
        /// Goes through all the instruction
        /// countained in a recipe or a
        /// cookbook and executes them.
        /// </remarks>
        /// <param name="runnerContext">A runner context that contains data regarding to the recipe being executed.</param>
        Task ExecuteRecipeAsync(IRunnerContext runnerContext, CancellationToken cancellationToken = default);
    }
}
