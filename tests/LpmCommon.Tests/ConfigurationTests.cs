using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Xunit;

namespace LpmCommon.Tests
{
    public class ConfigurationTests
    {
        private class MemoryFileSystem : IFileSystem
        {
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>();

            public bool Exists(string path) => Files.ContainsKey(path);

            public string ReadAllText(string path) => Files[path];

            public void WriteAllText(string path, string contents) => Files[path] = contents;

            public void Delete(string path) => Files.Remove(path);
        }

        [Fact]
        public void Hardware_config_round_trips_and_an_unreadable_file_is_reported()
        {
            var hardware = new HardwareConfiguration
            {
                SerialNumber = "SN-42",
                SharpType = SharpType.SharpV,
                IlluminatorType = IlluminatorType.LongRange,
                IlluminatorWavelength = 850,
                SharpCameras = new[]
                {
                    new SharpCamera { CameraPurpose = CameraPurpose.Lpr, SensorType = SensorType.Ar0134, Lens = CameraLens.KawadenKVM2812NPIR },
                    new SharpCamera { CameraPurpose = CameraPurpose.Context, SensorType = SensorType.Ar0135Color, Lens = CameraLens.ComputarAG4Z2812KCSMPIR }
                }
            };
            var fileSystem = new FileSystem();
            fileSystem.WriteAllText(HardwareConfiguration.DefaultFilePath, hardware.Serialize());

            var loaded = HardwareConfiguration.Load(fileSystem);

            Assert.Equal("SN-42", loaded.SerialNumber);
            Assert.Equal("SharpV", loaded.HardwareName);
            Assert.Equal("Long", loaded.Range);
            Assert.Equal(850, loaded.IlluminatorWavelength);
            Assert.Equal(SensorType.Ar0135Color, loaded.ContextSensorType);
            Assert.Equal(CameraLens.KawadenKVM2812NPIR, loaded.GetLens(CameraPurpose.Lpr));

            fileSystem.WriteAllText(HardwareConfiguration.DefaultFilePath, "<HardwareConfiguration><SharpType>NoSuchType</SharpType></HardwareConfiguration>");
            Assert.Throws<FileNotFoundException>(() => HardwareConfiguration.Load(fileSystem));
        }

        [Fact]
        public void User_config_round_trips_with_extension_settings()
        {
            var fileSystem = new FileSystem();
            if (fileSystem.Exists(UserConfiguration.DefaultFilePath)) fileSystem.Delete(UserConfiguration.DefaultFilePath);
            var config = UserConfiguration.Load(fileSystem);
            var ftp = new FtpExtensionSettings { Server = "ftp.local" };
            config.CurrentExtension = SharpExtensions.FtpExtension.Guid;
            config.Extension.Add(SharpExtensions.FtpExtension.Guid, ftp.Serialize());
            config.TimeSyncSettings.TimeSyncMode = TimeSyncMode.Manual;
            config.TimeSyncSettings.TimeServer = "ntp.local";
            config.ReadModeConfiguration.ReadingMode = ReadingMode.Verification;
            config.PortalSecurityConfiguration.ActiveCertificateThumbprint = "AB12";
            config.LprSlope.Max = 12.5;
            config.Save(fileSystem);

            var loaded = UserConfiguration.Load(fileSystem);

            Assert.Equal(ExtensionType.FTP, loaded.CurrentExtension.GetExtension().Type);
            Assert.Equal("ftp.local", FtpExtensionSettings.Deserialize(loaded.Extension[SharpExtensions.FtpExtension.Guid]).Server);
            Assert.Equal(config.TimeSyncSettings, loaded.TimeSyncSettings);
            Assert.Equal(ReadingMode.Verification, loaded.ReadModeConfiguration.ReadingMode);
            Assert.Equal("AB12", loaded.PortalSecurityConfiguration.ActiveCertificateThumbprint);
            Assert.Equal(12.5, loaded.LprSlope.Max);
        }

        [Fact]
        public void PlateReader_config_is_created_with_defaults_then_saved_and_reloaded()
        {
            var fileSystem = new MemoryFileSystem();
            var current = typeof(PlateReaderConfiguration).GetField("s_currentConfiguration", BindingFlags.NonPublic | BindingFlags.Static);
            current.SetValue(null, null);

            var config = PlateReaderConfiguration.GetPlateReaderConfiguration(fileSystem);
            Assert.Single(fileSystem.Files);
            Assert.Equal(SharpExtensions.NoneExtension.Name, config.LastRequestedExtensionName);

            config.LastRequestedExtensionName = SharpExtensions.HttpExtension.Name;
            config.GenerateDumpFiles = true;
            Assert.True(config.SaveConfiguration(fileSystem));
            current.SetValue(null, null);

            var loaded = PlateReaderConfiguration.GetPlateReaderConfiguration(fileSystem);
            Assert.NotSame(config, loaded);
            Assert.Equal(SharpExtensions.HttpExtension.Name, loaded.LastRequestedExtensionName);
            Assert.True(loaded.GenerateDumpFiles);
        }

        [Fact]
        public void A_malformed_PlateReader_config_is_read_as_defaults_and_left_on_disk()
        {
            var fileSystem = new MemoryFileSystem();
            var current = typeof(PlateReaderConfiguration).GetField("s_currentConfiguration", BindingFlags.NonPublic | BindingFlags.Static);
            current.SetValue(null, null);
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlateReader.config");
            const string saved = "<PlateReaderConfiguration><LastRequestedExtensionName>Http</LastRequestedExtensionName><GenerateDumpFiles>yes</GenerateDumpFiles></PlateReaderConfiguration>";
            fileSystem.Files[path] = saved;

            var config = PlateReaderConfiguration.GetPlateReaderConfiguration(fileSystem);
            current.SetValue(null, null);

            Assert.Equal(SharpExtensions.NoneExtension.Name, config.LastRequestedExtensionName);
            Assert.Equal(saved, fileSystem.Files[path]);
        }

        [Fact]
        public void Context_camera_firmware_is_checked_against_the_minimum_of_its_sensor()
        {
            MinimumFirmwareVersions.GetRequirements(SensorType.Ar0134);
            var reported = new ComponentFirmwareVersion { ComponentType = "Evoi_CtxCam_CmosVersion", Version = "1876.08704" };

            foreach (var requirement in MinimumFirmwareVersions.GetRequirements(SensorType.Ar0135Color))
            {
                ComponentFirmwareSupport.TagMinimalSupport(new[] { reported }, requirement.ComponentType, requirement.Version);
            }

            Assert.Equal("1876.8704", reported.MinimumVersion);
            Assert.True(reported.IsVersionAcceptable);
        }
    }
}
