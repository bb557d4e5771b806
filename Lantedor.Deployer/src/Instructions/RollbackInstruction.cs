/*
 * Recovery step of a failed SharpOS deployment: each application folder that an install step
 * renamed to "<name>.old" is put back in place of the new one.
 */
using System;
using System.IO;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class RollbackInstruction : Instruction
    {
        private static readonly string[] s_applicationFolders = { "SharpPortal", "Logger", "PlateReader", "Cuistot", "UpdaterService" };

        public override InstructionType Type
        {
            get { return InstructionType.RollbackingFiles; }
        }

        public override string ActionText
        {
            get { return "Rolling back files"; }
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                foreach (var folderName in s_applicationFolders)
                {
                    var folder = Path.Combine((string)state[KnownState.InstallationPath], folderName);
                    var savedFolder = folder + ".old";
                    if (!Directory.Exists(savedFolder))
                    {
                        continue;
                    }

                    if (Directory.Exists(folder))
                    {
                        UnzipAndInstallApplication.SetAttributesNormal(new DirectoryInfo(folder));
                        Directory.Delete(folder, true);
                    }

                    Directory.Move(savedFolder, folder);
                }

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
