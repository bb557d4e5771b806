using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Entities
{
    /// <summary>
    /// The description of the unit sent to the server when it registers (the fields of <see cref="UnitConnectionInfo"/>).
    /// </summary>
    public class UnitInformation : UnitConnectionInfo
    {
        /// <summary>
        /// Checks that the unit can be identified by the server.
        /// </summary>
        public void Validate()
        {
            Guard.CheckForEmptyString(SerialNumber, nameof(SerialNumber));
        }
    }
}
