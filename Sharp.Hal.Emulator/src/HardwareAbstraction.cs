/*
 * Serves as the base for the platform-specific hardware descriptions. Its constructor exposes the
 * configured directory and file paths, then creates the folders they need before any derived
 * constructor body runs. Folder creation is best-effort, so a directory that cannot be made is
 * simply left missing.
 */
using System;
using System.IO;

namespace Sharp.Hal.Emulator
{
    public abstract class HardwareAbstraction
    {
        public SharpDirectories Directories { get; private set; }

        public ISharpFiles Files { get; private set; }

        protected HardwareAbstraction()
        {
            Directories = new SharpDirectories();
            Files = new SharpFiles();
            // This is called from the base constructor, so it runs before subclasses set
            // ForceSimulatedCameras. Each SharpDirectories property reads app settings at this
            // point.
            SanitizeDirectories();
        }

        protected void EnsureDirectoryExists(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                // Any failure is swallowed, for example a default path on a drive letter the
                // machine lacks.
                try
                {
                    Directory.CreateDirectory(directoryPath);
                }
                catch (Exception)
                {
                }
            }
        }

        protected void EnsureFileDirectoryExists(string filePath)
        {
            // For E:\Logs\app.log this yields E:\Logs. A root path yields null, and
            // CreateDirectory then throws into the swallowed catch.
            var directory = Path.GetDirectoryName(filePath);
            EnsureDirectoryExists(directory);
        }

        protected void SanitizeDirectories()
        {
            EnsureDirectoryExists(Directories.CertificateInstallerBaseDirectory);
            EnsureDirectoryExists(Directories.EventViewerTempDir);
            EnsureDirectoryExists(Directories.GripCacheDir);
            EnsureDirectoryExists(Directories.LogsDirectory);
            EnsureDirectoryExists(Directories.SharpHalDir);
            EnsureDirectoryExists(Directories.UpdaterServiceDataDir);
            EnsureDirectoryExists(Directories.GripContextsDir);

            // Files entries name files, so only their parent folders are created and the files
            // themselves are not.
            EnsureFileDirectoryExists(Files.DiagnosticZipTempPath);
            EnsureFileDirectoryExists(Files.HardwareConfigurationPath);
            EnsureFileDirectoryExists(Files.InvalidRawImagePath);
            EnsureFileDirectoryExists(Files.LicenseV2Path);
            EnsureFileDirectoryExists(Files.NewLicensePath);
            EnsureFileDirectoryExists(Files.OldLicensePath);
            EnsureFileDirectoryExists(Files.PasswordPath);
            EnsureFileDirectoryExists(Files.SharpImageVersionPath);
            EnsureFileDirectoryExists(Files.StoreAndForwardPath);
            EnsureFileDirectoryExists(Files.UserConfigurationPath);
        }
    }
}
