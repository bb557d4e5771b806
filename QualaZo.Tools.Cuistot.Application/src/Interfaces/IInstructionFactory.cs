/*
 * Creates one instruction from an id, a display name and named string arguments.
 */
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IInstructionFactory
    {
        IInstruction CreateInstruction (int id, string instructionDisplayName,IDictionary<string,string> arguments);
    }
}
