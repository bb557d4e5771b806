/*
 * Reboots the machine when an earlier step (the firmware update) set NeedsReboot in the shared
 * state; otherwise nothing is done.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class ConditionalRebootInstruction : Instruction
    {
        public override InstructionType Type
        {
            get { return InstructionType.ConditionalReboot; }
        }

        public override string ActionText
        {
            get { return "Rebooting if needed"; }
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                if (!(state[KnownState.NeedsReboot] is bool needsReboot) || !needsReboot)
                {
                    return true;
                }

                string output;
                if (ExecuteCommand.Run("shutdown.exe", "/r /t 0", out output))
                {
                    return true;
                }

                ExceptionThrown = new Exception("Failed to reboot: " + output);
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
    }
}
