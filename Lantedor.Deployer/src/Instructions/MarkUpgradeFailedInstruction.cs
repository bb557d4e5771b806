/*
 * Last step of a deployment that must fail (the failure tests): the status file says ERROR.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class MarkUpgradeFailedInstruction : Instruction
    {
        public override InstructionType Type
        {
            get { return InstructionType.EndUpgrade; }
        }

        public override string ActionText
        {
            get { return "Marking upgrade as failed"; }
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                StatusManager.Instance.WriteError();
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
