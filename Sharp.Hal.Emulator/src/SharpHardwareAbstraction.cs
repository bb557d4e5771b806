/*
 * Declares the contracts that describe a Sharp host: its kind, its directory and file locations,
 * and which actions it permits. The permissions are a set of boolean capability flags. SharpFiles
 * in this namespace implements ISharpFiles.
 */
using System.Runtime.CompilerServices;

namespace Sharp.Hal.Emulator
{
   #region HardwareAbstraction

   public interface IHardwareAbstraction
   {
      string Kind { get;}
      SharpDirectories Directories { get; }
      ISharpFiles Files { get; }
      /// <summary>
      /// The Can… flags below are read-only here; each implementation decides its own values.
      /// </summary>
      bool ForceSimulatedCameras { get; }
      bool CanReboot { get; }
      bool CanUpdateClock { get; }
      bool CanUpdateNetworkSettings { get; }
      bool CanUpdateFirmware { get; }
      bool CanRestartPlateReader { get; }
   }

   public interface ISharpFiles
   {
      string DiagnosticZipTempPath { get; }
      string HardwareConfigurationPath { get; }
      string InvalidRawImagePath { get; }
      string JWTKeyPath { get; }
      string LoggerConfigurationPath { get; }
      string LicenseV2Path { get; }
      string NewLicensePath { get; }
      string OldLicensePath { get; }
      string PageFilePath { get; }
      string PasswordPath { get; }
      string HA1Path { get; }
      string RegionOfInterestPath { get; }
      string SharpImageVersionPath { get; }
      string StoreAndForwardPath { get; }
      string StoreAndForwardSQLitePath { get; }
      string UserConfigurationPath { get; }
      string PlateReaderCustomConfigPath { get; }
      string LpmProtocolSettingsPath { get; }
   }
   #endregion
}
