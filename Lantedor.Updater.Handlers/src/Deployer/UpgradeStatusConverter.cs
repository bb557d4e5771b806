using static Lantedor.Updater.Shared.Constants;
using System;
using System.Globalization;

namespace Lantedor.Updater.Handlers.Deployer
{
    /// <summary>
    /// Converts the string representing the status to UpgradeStatus enum value and vice versa.
    /// </summary>
    internal static class UpgradeStatusConverter
    {
        /// <summary>
        /// Converts the used upgradeStatus to a string.
        /// </summary>
        /// <param name="upgradeStatus">UpgradeStatus enum to convert</param>
        /// <exception cref="System.NotImplementedException">The upgradeStatus cannot be converter
        /// to a string</exception>
        public static string ToString(UpgradeStatus upgradeStatus)
        {
            switch (upgradeStatus)
            {
                case UpgradeStatus.Busy:
                    return DeployerStatusCodes.Busy;
                case UpgradeStatus.Completed:
                    return DeployerStatusCodes.Completed;
                case UpgradeStatus.Error:
                    return DeployerStatusCodes.Error;
                default:
                    throw new NotImplementedException(string.Format("No conversion for {0}", upgradeStatus));
            }
        }

        /// <summary>
        /// Tries to convert provided upgrade status string to a valid UpgradeStatus enumeration value.
        /// </summary>
        /// <param name="upgradeStatus">String to convert.</param>
        /// <returns>UpgradeStatus enum value</returns>
        public static UpgradeStatus ToUpgradeStatus(string upgradeStatus)
        {
            if (string.IsNullOrEmpty(upgradeStatus) || string.IsNullOrEmpty(upgradeStatus.Trim()))
                return UpgradeStatus.Completed;

            var status = upgradeStatus.ToUpperInvariant()
                                      .Trim();
            if (string.Compare(status, DeployerStatusCodes.Busy, true, CultureInfo.InvariantCulture) == 0)
                return UpgradeStatus.Busy;
            if (string.Compare(status, DeployerStatusCodes.Completed, true, CultureInfo.InvariantCulture) == 0)
                return UpgradeStatus.Completed;
            if (string.Compare(status, DeployerStatusCodes.Error, true, CultureInfo.InvariantCulture) == 0 ||
                string.Compare(status, DeployerStatusCodes.Fail, true, CultureInfo.InvariantCulture) == 0)
                return UpgradeStatus.Error;

            throw new NotImplementedException(string.Format("No conversion for {0}", upgradeStatus));
        }
    }
}
