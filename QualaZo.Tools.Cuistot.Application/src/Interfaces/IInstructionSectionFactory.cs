/*
 * Creates an instruction section, and condition and arguments default to null when they are
 * omitted.
 */
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    public interface IInstructionSectionFactory
    {
        IInstructionSection CreateInstructionSection(int id, string instructionSectionName, string condition = null, List<string> arguments = null);
    }
}
