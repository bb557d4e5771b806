namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking
{
    /// <summary>
    /// Applies the network settings of the user configuration to the unit.
    /// </summary>
    public interface INetworkSettingsManager
    {
        NetworkSettings GetNetworkSettings();

        bool ApplyNetworkSettings(NetworkSettings settings, bool allowNone = false);
    }
}
