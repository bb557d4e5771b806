/*
 * The ordered list of instructions that InstructionSetBuilder makes and Executioner runs.
 */
using System.Collections.Generic;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class InstructionSet : List<Instruction>
    {
    }
}
