namespace Lantedor.Deployer.Enumerations
{
    /// <summary>
    /// All known dynamic value that can be set in the context in order to support previous instruction value
    /// </summary>
    internal enum KnownState
    {
        /// <summary>
        /// The location where the UpgradeInstaller will work and be started(should be the same that SharpUpdater)
        /// </summary>
        WorkingDirectory,
        /// <summary>
        /// The product installation path (ex. c:\program files (x86)\Lantedor Security Center.
        /// </summary>
        InstallationPath, 
        /// <summary>
        /// A path were the upgrade installer will write at the end if upgrade was successful.
        /// </summary>
        StatusFilePath,

        /// <summary>
        /// A process id to kill
        /// </summary>
        ProcessIdToKill,

        /// <summary>
        /// Command line when executing application
        /// </summary>
        CommandLine,

        /// <summary>
        /// Web update URL where to find update
        /// </summary>
        WebUpdateUrl,

        /// <summary>
        /// Indicates whether a system reboot is needed
        /// </summary>
        NeedsReboot
    }
}
