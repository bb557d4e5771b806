
/*
 * Supplies the file locations listed by ISharpFiles. Every property is expression-bodied, so each
 * read calls HardwareAbstractionHelper.Get again with a key string and a path literal. Nothing is
 * cached here, so a result can change between reads if Get returns something different. Each key
 * is spelled the same as its property name, so renaming a property does not rename its key.
 */
namespace Sharp.Hal.Emulator
{
    /// <summary>
    /// List of some Sharp important files.
    /// </summary>
    public class SharpFiles : ISharpFiles
    {
        #region Properties
        public string DiagnosticZipTempPath => HardwareAbstractionHelper.Get("DiagnosticZipTempPath", @"E:\diagnostic.zip");
        public string HardwareConfigurationPath => HardwareAbstractionHelper.Get("HardwareConfigurationPath", @"D:\QualaZo\Hardware.config");
        public string InvalidRawImagePath => HardwareAbstractionHelper.Get("InvalidRawImagePath", @"E:\InvalidImage.bmp");
        public string JWTKeyPath => HardwareAbstractionHelper.Get("JWTKeyPath", @"D:\QualaZo\Authentication\jwtkey.txt");
        public string LoggerConfigurationPath => HardwareAbstractionHelper.Get("LoggerConfigurationPath", @"D:\QualaZo\Logger.config");
        public string LicenseV2Path => HardwareAbstractionHelper.Get("LicenseV2Path", @"D:\QualaZo\QualaZoV2.lic");
        public string NewLicensePath => HardwareAbstractionHelper.Get("NewLicensePath", @"D:\QualaZo\QualaZo.lic");
        public string OldLicensePath => HardwareAbstractionHelper.Get("OldLicensePath", @"D:\Qualazo.key");
        public string PageFilePath => HardwareAbstractionHelper.Get("PageFilePath", @"E:\pagefile.sys");
        /// <summary>
        /// Unlike most of the other literals in this class, this one and HA1Path are relative paths
        /// with no drive letter.
        /// </summary>
        public string PasswordPath => HardwareAbstractionHelper.Get("PasswordPath", @"Authentication\password.txt");
        public string HA1Path => HardwareAbstractionHelper.Get("HA1Path", @"Authentication\ha1.txt");
        public string RegionOfInterestPath => HardwareAbstractionHelper.Get("RegionOfInterestPath", @"D:\QualaZo\regionOfInterest.xml");
        public string SharpImageVersionPath => HardwareAbstractionHelper.Get("SharpImageVersionPath", @"c:\SharpVersion.txt");
        public string StoreAndForwardPath => HardwareAbstractionHelper.Get("StoreAndForwardPath", @"E:\StoreAndForward.sdf");
        /// <summary>
        /// Separate key and path from StoreAndForwardPath; the two differ only in file extension.
        /// </summary>
        public string StoreAndForwardSQLitePath => HardwareAbstractionHelper.Get("StoreAndForwardSQLitePath", @"E:\StoreAndForward.db");
        public string UserConfigurationPath => HardwareAbstractionHelper.Get("UserConfigurationPath", @"D:\QualaZo\User.config");
        public string PlateReaderCustomConfigPath => HardwareAbstractionHelper.Get("PlateReaderCustomConfigPath", @"D:\QualaZo\Sharp.PlateReader.exe.custom.config");
        public string LpmProtocolSettingsPath => HardwareAbstractionHelper.Get("LpmProtocolSettingsPath", @"D:\QualaZo\LpmProtocolSettings.json");

        #endregion
    }
}
