/* Installs the SharpPortal folder from its zip in the SharpOS package. */
using Lantedor.Deployer.Enumerations;

namespace Lantedor.Deployer.Instructions
{
    internal class InstallSharpPortalInstruction : InstallApplicationInstruction
    {
        public InstallSharpPortalInstruction() : base("SharpPortal")
        {
        }

        public override string ActionText
        {
            get { return "Installing Sharp Portal"; }
        }

        public override InstructionType Type
        {
            get { return InstructionType.InstallSharpPortal; }
        }
    }
}
