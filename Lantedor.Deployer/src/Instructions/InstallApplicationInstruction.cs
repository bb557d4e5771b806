/*
 * Installs an application folder from its zip in the SharpOS package (the old folder is kept as
 * <folder>.old until cleanup or rollback). A null return of UnzipAndInstallApplication means success.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal abstract class InstallApplicationInstruction : Instruction
    {
        private readonly string m_applicationName;

        protected InstallApplicationInstruction(string applicationName)
        {
            m_applicationName = applicationName;
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var workingDirectory = (string)state[KnownState.WorkingDirectory];
                var installationPath = (string)state[KnownState.InstallationPath];
                var ex = UnzipAndInstallApplication.Execute(workingDirectory, installationPath, m_applicationName, m_applicationName);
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
