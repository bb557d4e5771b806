/*
 * Marks an instruction that exposes a typed output variable vector.
 */
namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IInstructionWithOutput<T>
    {
        IVariableVector<T> Output { get; }
    }
}
