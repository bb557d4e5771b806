/*
 * Installs the updater service by passing the working directory and installation path from the
 * shared state to UnzipAndInstallApplication.Execute, with "UpdaterService" given for both name
 * arguments. A null return means success. A returned or thrown exception goes into ExceptionThrown
 * and the step returns false.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal class InstallUpdaterServiceInstruction : Instruction
    {
        public override string ActionText
        {
            get { return "Installing Updater Service"; }
        }

        public override InstructionType Type
        {
            get { return InstructionType.InstallUpdaterService; }
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var workingDirectory = (string)state[KnownState.WorkingDirectory];
                var installationPath = (string)state[KnownState.InstallationPath];
                var ex = UnzipAndInstallApplication.Execute(workingDirectory, installationPath, "UpdaterService", "UpdaterService");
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
