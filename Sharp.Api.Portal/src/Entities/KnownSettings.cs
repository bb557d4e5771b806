using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using System.Collections.Generic;
using System.IO;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities
{
    /// <summary>
    /// Describes a collection of settings.
    /// </summary>
    public static class KnownSettings
    {
        /// <summary>
        /// The list of all settings file update by @Sharp is described here.
        /// First is the name of the configuration file,
        /// Second is the path relative to Lantedor folder,
        /// Third is true if the configuration can be updated. Otherwise false,
        /// </summary>
        ///  <note>
        /// The following settings update will fail
        /// 1) Sharp.PlateReader.exe.config (since we are using share memory, @Sharp will freeze)
        /// 2) AssembliesVersions (this is produced by the CI, if we update it, it will break Version Signature verification)
        /// 3) Hardware config, @Sharp will re-create Hardware.config at next startup
        /// </note>
        public static readonly List<SettingsFile> SupportedSettings = new List<SettingsFile>()
        {
            new SettingsFile("Hardware.config", Path.GetDirectoryName(HardwareConfiguration.DefaultFilePath), false),
            new SettingsFile("User.config", Path.GetDirectoryName(UserConfiguration.DefaultFilePath), true),
            new SettingsFile("PlateReader.config", "", true),
            new SettingsFile("Sharp.Extensions.dll.config", "", true),
            new SettingsFile("Sharp.PlateReader.exe.config", "", false),
            new SettingsFile("CameraLpr Camera.xml", "", true),
            new SettingsFile("AssembliesVersions.xml", "", false),
            new SettingsFile("Logger.config", "", true),
        };
    }

    /// <summary>
    /// Represents a settings file that is known to the API Portal.
    /// </summary>
    public sealed class SettingsFile
    {
        /// <summary>
        /// Returns the FileName of the settings file.
        /// </summary>
        public string FileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the relative path of the settings file.
        /// </summary>
        public string RelativePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true if the configuration file can be updated
        /// </summary>
        public bool CanBeUpdated
        {
            get;
            private set;
        }

        /// <summary>
        /// constructor of <see cref="SettingsFile"/>
        /// </summary>
        /// <param name="fileName">The FileName of the configuration file</param>
        /// <param name="relativePath">The relative path to Lantedor folder</param>
        /// <param name="canBeUpdated">Indicates if the settings file can be updated by the API Portal</param>
        public SettingsFile(string fileName, string relativePath, bool canBeUpdated)
        {
            FileName = fileName;
            RelativePath = relativePath;
            CanBeUpdated = canBeUpdated;
        }
    }
}
