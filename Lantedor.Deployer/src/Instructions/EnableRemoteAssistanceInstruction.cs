/*
 * Opens remote assistance (remote desktop and its firewall rules) for the given time span through
 * RemoteAssitanceManager, which does so only in a production environment.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class EnableRemoteAssistanceInstruction : Instruction
    {
        private readonly TimeSpan m_activationSpan;

        public override InstructionType Type
        {
            get { return InstructionType.EnableRemoteAssistance; }
        }

        public override string ActionText
        {
            get { return "Enabling remote assistance"; }
        }

        public EnableRemoteAssistanceInstruction(TimeSpan activationSpan)
        {
            m_activationSpan = activationSpan;
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                RemoteAssitanceManager.EnableAccess(m_activationSpan);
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
