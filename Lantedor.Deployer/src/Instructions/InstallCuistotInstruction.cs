/*
 * Extracts the Cuistot package from the working directory into the installation path's "Cuistot"
 * folder, then runs the extracted executable with "/i" and waits for it to finish. Execute returns
 * false when extraction reports an exception, when the executable exits with a non-zero code, or
 * when anything throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal class InstallCuistotInstruction : Instruction
    {
        #region Properties

        public override string ActionText
        {
            get { return "Installing Cuistot Service"; }
        }

        public override InstructionType Type
        {
            get
            {
                return InstructionType.InstallCuistotService;
            }
        }
        #endregion

        #region Override Methods

        public override bool Execute(ContextState state)
        {
            bool result = true;
            try
            {
                string originalFolder = (string)state[KnownState.WorkingDirectory];
                string installationFolder = (string)state[KnownState.InstallationPath];
                const string archiveFolderName = "Cuistot";
                const string zipFilePattern = "QualaZo.Tools.Cuistot";

                // The helper returns its failure instead of throwing, and null means success.
                Exception setupException = UnzipAndInstallApplication.Execute(originalFolder, installationFolder, zipFilePattern, archiveFolderName);
                if (setupException != null)
                {
                    ExceptionThrown = setupException;
                    result = false;
                }
                else
                {
                    // This assumes the helper placed the files under a folder named after
                    // archiveFolderName.
                    string cuistotFolder = Path.Combine(installationFolder, archiveFolderName);

                    // Install Cuistot as Service using built-in Client tool.
                    string cuistotExePath = Path.Combine(cuistotFolder, "QualaZo.Tools.Cuistot.exe");
                    const string arguments = "/i";
                    using (var sharpExec = Process.Start(cuistotExePath, arguments))
                    {
                        // Waiting matters because the SharpOS builder queues the Cuistot service
                        // start right after this instruction.
                        sharpExec.WaitForExit();
                        if (sharpExec.ExitCode != 0)
                        {
                            // A non-zero exit code leaves ExceptionThrown unset, so the failure
                            // carries no exception.
                            result = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
                result = false;
            }

            return result;
        }

        #endregion
    }
}
