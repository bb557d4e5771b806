using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.Types
{
    /// <summary>
    /// Provides data required by an LPR unit to process a trigger read request.
    /// </summary>
    public class TriggerReadInfo
    {
        /// <summary>
        /// The identifier of the LPR camera upon which the operation will be executed.
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="deviceName">The LPR camera's device name.</param>
        public TriggerReadInfo(string deviceName)
        {
            Guard.CheckForEmptyString(deviceName, nameof(deviceName));

            DeviceName = deviceName;
        }
    }
}
