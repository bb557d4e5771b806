using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IInstructionSection : IInstruction
    {
        /// <summary>
        /// Gets all the children of the section.
        /// </summary>
        IReadOnlyCollection<IInstruction> Children { get; }

        /// <summary>
        /// Adds an instruction to the childrens.
        /// </summary>
        /// <param name="instruction">An instruction to add to the childrens.</param>
        void Add(IInstruction instruction);

        int CountChildrenRecursive();
    }
}
