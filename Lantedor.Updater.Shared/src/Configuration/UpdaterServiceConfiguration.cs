/*
 * The updater service's settings, read from the appSettings of its configuration file
 * (Lantedor.UpdaterService.exe.config in the installation folder): data folder, time-outs,
 * ports, trace switch levels and the test mode. A missing value gives the default.
 */
using System;
using System.Configuration;
using System.IO;

namespace Lantedor.Updater.Shared.Configuration
{
    public static class UpdaterServiceConfiguration
    {
        private const uint DefaultBroadcastPort = 8667;
        private const uint DefaultServerPort = 8668;

        private static string s_installationPath = AppDomain.CurrentDomain.BaseDirectory;

        static UpdaterServiceConfiguration()
        {
            ConfigFileName = Constants.ConfigurationFile.UpdaterServiceConfigurationFile;
        }

        public static string ConfigFileName { get; set; }

        public static string InstallationPath
        {
            get { return s_installationPath; }
        }

        /// <summary>
        /// The DataFolder setting, or the installation folder when it is not set.
        /// </summary>
        public static string DataPath
        {
            get
            {
                var dataFolder = ReadSetting(Constants.ConfigurationFile.DataFolderAttribute);
                return string.IsNullOrEmpty(dataFolder) ? InstallationPath : Path.Combine(InstallationPath, dataFolder);
            }
        }

        public static void ChangeInstallationPath(string installationPath)
        {
            s_installationPath = installationPath;
        }

        public static string GetUpdaterSwitchConfiguration(string switchName)
        {
            return ReadSetting(switchName);
        }

        public static bool IsInSystemTesting()
        {
            bool testMode;
            return bool.TryParse(ReadSetting(Constants.TestModeKey), out testMode) && testMode;
        }

        public static uint ReadBroadcastPortConfiguration()
        {
            uint port;
            return uint.TryParse(ReadSetting(Constants.ConfigurationFile.BroadcastPortKey), out port) ? port : DefaultBroadcastPort;
        }

        public static uint ReadServerPortConfiguration()
        {
            uint port;
            return uint.TryParse(ReadSetting("PatrollerPort"), out port) ? port : DefaultServerPort;
        }

        public static TimeSpan ReadExitApplicationTimeout()
        {
            return ReadTimeout(Constants.ConfigurationFile.ExitApplicationTimeoutAttribute, TimeSpan.FromSeconds(60));
        }

        public static TimeSpan ReadGreetingsTimeout()
        {
            return ReadTimeout(Constants.ConfigurationFile.GreetingsTimeoutAttribute, TimeSpan.FromSeconds(120));
        }

        public static TimeSpan ReadSanityTimeout()
        {
            return ReadTimeout(Constants.ConfigurationFile.SanityTimeoutAttribute, TimeSpan.FromSeconds(30));
        }

        /// <summary>Time-outs are written in seconds.</summary>
        private static TimeSpan ReadTimeout(string key, TimeSpan defaultValue)
        {
            double seconds;
            return double.TryParse(ReadSetting(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds)
                ? TimeSpan.FromSeconds(seconds)
                : defaultValue;
        }

        private static string ReadSetting(string key)
        {
            var path = Path.Combine(InstallationPath ?? string.Empty, ConfigFileName ?? string.Empty);
            if (!File.Exists(path))
            {
                return null;
            }

            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            var setting = configuration.AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }
    }
}
