namespace Lantedor.Deployer.Enumerations
{
    /// <summary>
    /// The list of supported upgrade types
    /// </summary>
    internal enum UpgradeType
    {
        UpgradeSuccessfulTest=0,
        UpgradeFailureTest,
        UpgradeSuccessfulTestWithoutInterruption,
        UpgradeFailureTestWithoutInterruption,
        UpgradeBusyTest,
        UpgradeOfUpdaterService,
        UpgradeOfSharpFirmware,
        UpgradeOfSharpOS
    }
}
