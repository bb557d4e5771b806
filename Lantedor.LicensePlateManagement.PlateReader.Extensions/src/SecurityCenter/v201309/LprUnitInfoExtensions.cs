namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309
{
    using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// LPR Unit Info helper class.
    /// </summary>
    public static class LprUnitInfoExtensions
    {
        /// <summary>
        /// Get a description info for a given LPR unit.
        /// </summary>
        /// <param name="info">LPR unit.</param>
        /// <returns>Detailed description about the LPR unit.</returns>
        public static string GetDescription(this LprUnitInfo info)
        {
            var sb = new StringBuilder();
            sb.Append($"{info.MachineName} ({info.IPAddress}:{info.WcfServicePort}) ");
            sb.Append($"s/n: {info.SerialNumber}, version: {info.SoftwareVersion}, Model: {info.FirmwareVersion}" +
                     $"{(info.ComponentVersionsCompatiblity.Any(v => v.IsKnownComponent && !v.IsVersionAcceptable) ? ", OUTDATED FIRMWARE" : "")}");
            return sb.ToString();
        }
    }
}
