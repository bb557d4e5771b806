/*
 * Pairs a runner context with one instruction to produce the context that instruction executes
 * against.
 */
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IInstructionExecutionContextFactory
    {
        InstructionExecutionContext CreateContext(IRunnerContext context, IInstruction instruction);
    }
}
