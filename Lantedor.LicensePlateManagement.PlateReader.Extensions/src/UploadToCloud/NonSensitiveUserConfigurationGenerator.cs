using System.Linq;
using System.Xml.Linq;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// The user configuration (User.config) as XML without its sensitive values: every element or attribute
    /// whose name tells of a password, a salt, a key or a secret is left out. Empty when there is no file.
    /// </summary>
    public class NonSensitiveUserConfigurationGenerator : INonSensitiveUserConfigurationGenerator
    {
        private static readonly string[] SensitiveNames = { "password", "salt", "key", "secret" };

        private readonly IFileSystem m_fileSystem;
        private readonly string m_userConfigurationPath;

        public NonSensitiveUserConfigurationGenerator(IFileSystem fileSystem)
        {
            m_fileSystem = fileSystem;
            m_userConfigurationPath = HardwareAbstractionFactory.Current.Files.UserConfigurationPath;
        }

        public string Generate()
        {
            if (!m_fileSystem.Exists(m_userConfigurationPath))
            {
                return string.Empty;
            }

            var document = XDocument.Parse(m_fileSystem.ReadAllText(m_userConfigurationPath));
            document.Descendants().Where(e => IsSensitive(e.Name.LocalName)).ToList().ForEach(e => e.Remove());
            document.Descendants().Attributes().Where(a => IsSensitive(a.Name.LocalName)).ToList().ForEach(a => a.Remove());
            return document.ToString();
        }

        private static bool IsSensitive(string name)
        {
            var lower = name.ToLowerInvariant();
            return SensitiveNames.Any(lower.Contains);
        }
    }
}
