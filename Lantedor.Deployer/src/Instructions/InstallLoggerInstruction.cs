/*
 * Extracts the "Logger" package from the working directory into the installation path through the
 * shared unzip helper. It succeeds only when the helper returns no exception.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal class InstallLoggerInstruction : Instruction
    {
        #region Properties

        public override string ActionText
        {
            get { return "Installing Logger"; }
        }

        public override InstructionType Type
        {
            get
            {
                return InstructionType.InstallLogger;
            }
        }
        #endregion

        #region Override Methods

        public override bool Execute(ContextState state)
        {
            try
            {
                string originalFolder = (string)state[KnownState.WorkingDirectory];
                string installationFolder = (string)state[KnownState.InstallationPath];

                // The same name serves as both the zip pattern and the target folder.
                Exception setupException = UnzipAndInstallApplication.Execute(originalFolder, installationFolder, "Logger", "Logger");
                if (setupException == null)
                {
                    return true;
                }
                // A returned exception is stored and falls through to the final false.
                ExceptionThrown = setupException;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }
        #endregion
    }
}
