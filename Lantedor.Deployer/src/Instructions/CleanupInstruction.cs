/*
 * Deletes the "PlateReader.old", "Logger.old", "SharpPortal.old" and "UpdaterService.old" folders
 * under the installation path, then deletes the ".bak" copy of the password file named by
 * PlateReader's Sharp.config. Both steps share one try block, so the first exception stops all
 * remaining work, is stored in ExceptionThrown, and makes Execute return false. Missing folders, a
 * missing Sharp.config or a missing backup are skipped, not treated as errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;
using Lantedor.Deployer.SharpConfig;

namespace Lantedor.Deployer.Instructions
{
    internal class CleanupInstruction : Instruction
    {
        #region Properties

        public override string ActionText
        {
            get { return "Cleaning up old files"; }
        }

        public override InstructionType Type
        {
            get
            {
                return InstructionType.CleaningUpFiles;
            }
        }
        #endregion

        #region Override Methods

        public override bool Execute(ContextState state)
        {
            // These paths are built before the try block, so an exception thrown here is not
            // captured in ExceptionThrown.
            string plateReaderFolder = Path.Combine((string)state[KnownState.InstallationPath], "PlateReader.old");
            string loggerFolder = Path.Combine((string)state[KnownState.InstallationPath], "Logger.old");
            string sharpPortalFolder = Path.Combine((string)state[KnownState.InstallationPath], "SharpPortal.old");
            string updaterFolder = Path.Combine((string)state[KnownState.InstallationPath], "UpdaterService.old");

            var folders = new List<string> { plateReaderFolder, loggerFolder, sharpPortalFolder, updaterFolder };

            try
            {
                foreach (string originalSavedFolder in folders)
                {
                    if (Directory.Exists(originalSavedFolder))
                    {
                        var parentAppDatafolder = new DirectoryInfo(originalSavedFolder);
                        // The folder goes through the shared helper before Directory.Delete,
                        // because a recursive delete fails on read-only entries.
                        UnzipAndInstallApplication.SetAttributesNormal(parentAppDatafolder);
                        Directory.Delete(originalSavedFolder, true);
                    }
                }

                var sharpConfigPath = Path.Combine((string) state[KnownState.InstallationPath], "PlateReader", "Sharp.config");
                if (File.Exists(sharpConfigPath))
                {
                    var sharpConfigFile = new ConfigFileReader(sharpConfigPath);
                    // The backup is the password path with ".bak" appended: "pw.dat" gives
                    // "pw.dat.bak".
                    var passwordBackupPath = string.Format("{0}.bak", sharpConfigFile.GetPasswordPath());
                    if (File.Exists(passwordBackupPath))
                    {
                        File.Delete(passwordBackupPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
                return false;
            }

            return true;
        }

        #endregion
    }
}
