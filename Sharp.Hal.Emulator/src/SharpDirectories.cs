/*
 * Supplies folder paths, each read from appSettings on every access. When the key is missing or
 * empty, the property falls back to a built-in default.
 */
namespace Sharp.Hal.Emulator
{
    public class SharpDirectories
    {
        public string CertificateInstallerBaseDirectory => HardwareAbstractionHelper.Get("CertificateInstallerBaseDirectory", @"D:\QualaZo\Certificates\");

        /// <summary>
        /// Reads the key CuistotPath rather than the property name, and GripContextsDir and
        /// SharpHalDir likewise use keys ending in Path. This folder is not among those
        /// HardwareAbstraction creates.
        /// </summary>
        public string CuistotDir => HardwareAbstractionHelper.Get("CuistotPath", @"D:\QualaZo\Cuistot");

        public string EventViewerTempDir => HardwareAbstractionHelper.Get("EventViewerTempDir", @"E:\TEMP\");

        public string GripCacheDir => HardwareAbstractionHelper.Get("GripCacheDir", @"E:\QualaZo\Cache");

        public string GripContextsDir => HardwareAbstractionHelper.Get("GripContextsPath", @"D:\QualaZo\PlateReader\LPR\Config\");

        public string LogsDirectory => HardwareAbstractionHelper.Get("LogsDirectory", @"E:\Logs\");

        public string SharpHalDir => HardwareAbstractionHelper.Get("SharpHalPath", @"D:\QualaZo\SharpHal");

        public string UpdaterServiceDataDir => HardwareAbstractionHelper.Get("UpdaterServiceDataDir", @"E:\UpdaterServiceData\");
    }
}
