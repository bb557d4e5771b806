namespace Lantedor.Deployer.Runtime
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class UnzipAndInstallApplication
    {
        public static Exception Execute(string currentFolder, string installationPath, string zipName, string installationFolderName)
        {
            Exception exception = null;

            try
            {
                const string expectedName = "SharpOS-";
                var sharpOsDirectoryName = Directory.GetDirectories(currentFolder).FirstOrDefault(d => Path.GetFileName(d).Contains(expectedName));
                if (sharpOsDirectoryName == null)
                {
                    exception = new Exception("Could not find SharpOS directory in these folders: '" + string.Join(" -- ", Directory.GetDirectories(currentFolder)) + "'");
                    return exception;
                }

                var filesInFolder = Directory.GetFiles(sharpOsDirectoryName);
                var zipPath = "";
                
                foreach (var file in filesInFolder)
                {
                    if (Path.GetFileName(file).StartsWith(zipName) && Path.GetExtension(file).Equals(".zip"))
                    {
                        zipPath = file;
                        break;
                    }
                }

                var installationFullPath     = Path.Combine(installationPath, installationFolderName);
                var installationFullPathOld = installationFullPath + ".old";
                
                if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath))
                {
                    exception = RobustDirectoryRename(installationFullPath, installationFullPathOld);

                    if (exception == null)
                    {
                        var command = "-nologo -noprofile -command \" & { Add-Type -A 'System.IO.Compression.FileSystem'; [IO.Compression.ZipFile]::ExtractToDirectory('"
                            + zipPath.Replace("'", "''") + "', '" + installationFullPath.Replace("'", "''") + "'); }\"";
                        string errorMessage = string.Empty;
                    
                        if (!ExecutePowershellCommand.Run(command, out errorMessage))
                        {
                            exception = new Exception("Failed to run PowerShell script to unzip '" + zipName + "': " + errorMessage);
                        }
                    }
                }
                else
                {
                    exception = new Exception("No zip file '" + zipName + "' found in '" + currentFolder + "' for unzipping to '" + installationFullPath + "'.");
                }
            }
            catch(Exception e)
            {
                exception = e;
            }
            return exception;
        }

        // Rename functions
        //--------------------------------------------------------------------------------------------
        static private Exception RobustDirectoryRename(string fromPath, string toPath)
        {
            Exception exception = null;
            if (Directory.Exists(fromPath))
            {
                if (Directory.Exists(toPath))
                {
                    Directory.Delete(toPath, true);
                }
                DirectoryInfo dir = new DirectoryInfo(fromPath);

                // Remove ReadOnly Attributes
                SetAttributesNormal(dir);

                const int MILLISECONDS_TO_WAIT = 200;
                const int RETRY_COUNTER        = 25;
                int i = RETRY_COUNTER;
                while (i-- > 0)
                {
                    try
                    {
                        Directory.Move(fromPath, toPath);
                        exception = null;
                        break;
                    }
                    catch (IOException e)
                    {
                        exception = e;
                        Thread.Sleep(MILLISECONDS_TO_WAIT);
                    }
                    catch (Exception e)
                    {
                        exception = e;
                        Thread.Sleep(MILLISECONDS_TO_WAIT);
                    }
                }
            }
            return exception;
        }

        public static void SetAttributesNormal(DirectoryInfo dir)
        {
            foreach (var subDir in dir.GetDirectories())
            {
                SetAttributesNormal(subDir);
        
                subDir.Attributes = FileAttributes.Normal;
            }
            foreach (var file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
            }
        }
        //--------------------------------------------------------------------------------------------
    }
}
