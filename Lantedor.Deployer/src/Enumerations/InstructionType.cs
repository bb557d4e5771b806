namespace Lantedor.Deployer.Enumerations
{
    /// <summary>
    /// Defines the instruction types that are being processed
    /// </summary>
    internal enum InstructionType
    {
        StartService,
        StopService,
        StartApplication,
        StopApplication,
        ReplaceFile,
        EndUpgrade,
        UpgradeConfigurationFile,
        StopIISWebSite,
        StartIISWebSite,
        InstallPlateReader,
        InstallSharpPortal,
        InstallLogger,
        InstallUpdaterService,
        CleaningUpFiles,
        RollbackingFiles,
        EnableRemoteAssistance,
        ConditionalReboot,
        UpdateFirewallRules,
        InstallCuistotService
    }
}
