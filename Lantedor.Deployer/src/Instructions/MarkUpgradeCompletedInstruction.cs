/*
 * Last step of a successful deployment: the status file says OK.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class MarkUpgradeCompletedInstruction : Instruction
    {
        public override InstructionType Type
        {
            get { return InstructionType.EndUpgrade; }
        }

        public override string ActionText
        {
            get { return "Marking upgrade as completed"; }
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                StatusManager.Instance.WriteSuccess();
                return true;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
    }
}
