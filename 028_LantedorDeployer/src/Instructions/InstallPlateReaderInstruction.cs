/*
 * Installs the PlateReader folder from its zip in the SharpOS package (the old folder is kept as
 * PlateReader.old until cleanup or rollback). A null return of UnzipAndInstallApplication means success.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal class InstallPlateReaderInstruction : Instruction
    {
        public override string ActionText
        {
            get { return "Installing Plate Reader"; }
        }

        public override InstructionType Type
        {
            get { return InstructionType.InstallPlateReader; }
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var workingDirectory = (string)state[KnownState.WorkingDirectory];
                var installationPath = (string)state[KnownState.InstallationPath];
                var ex = UnzipAndInstallApplication.Execute(workingDirectory, installationPath, "PlateReader", "PlateReader");
                if (ex == null)
                {
                    return true;
                }

                ExceptionThrown = ex;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
    }
}
