/* Installs the PlateReader folder from its zip in the SharpOS package. */
using Lantedor.Deployer.Enumerations;

namespace Lantedor.Deployer.Instructions
{
    internal class InstallPlateReaderInstruction : InstallApplicationInstruction
    {
        public InstallPlateReaderInstruction() : base("PlateReader")
        {
        }

        public override string ActionText
        {
            get { return "Installing Plate Reader"; }
        }

        public override InstructionType Type
        {
            get { return InstructionType.InstallPlateReader; }
        }
    }
}
