/*
 * Applies a firmware update from a package in the working directory. It finds the first
 * subdirectory whose name contains "SharpOS-" and the first FwUpdate*.zip inside it, extracts the
 * zip through PowerShell into a FwUpdate subfolder, and runs FWUPDATE.EXE from there with a
 * status-file path. If the update succeeds and no web update URL is set, an OK_REBOOT marker in
 * the status file sets NeedsReboot in the shared state. The extraction folder is then deleted, and
 * the step returns false when extraction fails, the updater exits non-zero, or no zip is found.
 */
using System;
using System.IO;
using System.Linq;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;
using System.Diagnostics;

// ReSharper disable once CheckNamespace
namespace Lantedor.Deployer.Instructions
{
    internal class UpdateFirmwareInstruction : Instruction
    {

        public override string ActionText
        {
            get { return "Installing Firmware Update"; }
        }

        public override InstructionType Type
        {
            get { return InstructionType.StartApplication; }
        }
        
        public override bool Execute(ContextState state)
        {
            try
            {
                var result = true;
                string folder = (string)state[KnownState.WorkingDirectory];

                // Find Sharp OS directory 
                string sharpOsDirName = "SharpOS-";
                // Contains is tested against the folder's own name, and the first match in
                // enumeration order wins.
                var sharpOsDir = Directory.GetDirectories(folder).FirstOrDefault(d => Path.GetFileName(d).Contains(sharpOsDirName));
                if (sharpOsDir == null)
                {
                    throw new Exception("Could not find SharpOS directory in these folders: '" + string.Join(" -- ", Directory.GetDirectories(folder)) + "'");
                }

                // Check for Zip assembly before extraction
                var sharpOsDirContents = Directory.GetFiles(sharpOsDir);
                // This stays empty when no file matches. File.Exists then returns false, and the
                // method falls through to the final return false without setting ExceptionThrown.
                var sharpOsFwUpdateZip = "";
                foreach (string sharpOsDirFile in sharpOsDirContents)
                {
                    // The prefix test is case-sensitive, and the extension must be exactly ".zip"
                    // in lower case.
                    if (Path.GetFileName(sharpOsDirFile).StartsWith("FwUpdate") && Path.GetExtension(sharpOsDirFile).Equals(".zip"))
                    {
                        sharpOsFwUpdateZip = sharpOsDirFile;
                        break;
                    }
                }

                if (File.Exists(sharpOsFwUpdateZip))
                {
                    // Zip Assembly exists. Create FWUpdateTempDir, Extract to temp
                    var pathToExtractFwUpdateTo = Path.Combine(sharpOsDir, "FwUpdate");

                    // Both paths are embedded in single-quoted PowerShell strings with their
                    // quotes doubled. The cleanup below removes the target folder, so each later
                    // extraction starts from a fresh folder.
                    string extractCommand = "-nologo -noprofile -command \" & { Add-Type -A 'System.IO.Compression.FileSystem'; [IO.Compression.ZipFile]::ExtractToDirectory('" + sharpOsFwUpdateZip.Replace("'", "''") + "', '" + pathToExtractFwUpdateTo.Replace("'", "''") + "'); }\"";
                    string extractOutput = string.Empty;

                    // Later code only ever lowers result. A failed extraction therefore fails the
                    // step even if the updater still runs and exits with 0.
                    result = ExecutePowershellCommand.Run(extractCommand, out extractOutput);
                    if (!result)
                    {
                        ExceptionThrown = new Exception("Failed to run PowerShell script to unzip '" + sharpOsFwUpdateZip + "':" + extractOutput);
                    }


                    // Go to directory and execute fwupdate.exe
                    var pathToExec = Path.Combine(pathToExtractFwUpdateTo, "FWUPDATE.EXE");

                    // Path of the status file written by the firmware updater.
                    var fwUpdateStatusFilePath = Path.Combine(pathToExtractFwUpdateTo, "FwUpdate.status");
                    
                    // The status-file path is quoted so that a path containing spaces reaches the
                    // updater as one switch value.
                    string arguments = string.Format("/M /noreboot /S:\"{0}\"", fwUpdateStatusFilePath);
                    // If FWUPDATE.EXE is absent, Process.Start throws, and the outer catch returns
                    // false before the cleanup runs.
                    using (Process proc = Process.Start(pathToExec, arguments))
                    {
                        // This waits with no timeout, so the step blocks for as long as the updater
                        // runs.
                        proc.WaitForExit();
                        if (proc.ExitCode != 0)
                        {
                            result = false;
                        }
                    }

                    // Check log if reboot is needed or not.
                    try
                    {
                        // Reboot detection runs only after a successful update and only when no
                        // web update URL is configured. A missing status file leaves NeedsReboot
                        // unchanged.
                        if (result && string.IsNullOrEmpty((string)state[KnownState.WebUpdateUrl]))
                        {
                            if (File.Exists(fwUpdateStatusFilePath))
                            {
                                var statusFileContents = File.ReadAllText(fwUpdateStatusFilePath);
                                // Currently if OK_REBOOT is found in the status file, then we need to reboot
                                if (statusFileContents.Contains("OK_REBOOT"))
                                {
                                    // NeedsReboot is only ever set to true here and is never
                                    // cleared.
                                    state[KnownState.NeedsReboot] = true;
                                }

                            }
                        }
                    }
                    catch (Exception err)
                    {
                        // A failure to read the status file is logged and does not change the
                        // step's result.
                        Logger.WriteException(err);
                    }
                    

                    // Clean up. This is not critical, we can ignore exceptions. 
                    try
                    {
                        DirectoryInfo info = new DirectoryInfo(pathToExtractFwUpdateTo);
                        // The recursive delete removes the extracted files and the status file
                        // together.
                        info.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteException(ex);
                    }
                    return result;
                }

            }
            catch (Exception ex)
            {
                // This replaces any ExceptionThrown recorded earlier, such as an extraction
                // failure, rather than chaining it.
                ExceptionThrown = ex;
            }

            return false;
        }

    }

}
