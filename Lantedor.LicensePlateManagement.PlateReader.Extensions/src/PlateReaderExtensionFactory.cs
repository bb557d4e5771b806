using System;
using System.Linq;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Log = Lantedor.LicensePlateManagement.Logger.Log;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions
{
    /// <summary>
    /// Factory to create extensions
    /// </summary>
    public class PlateReaderExtensionFactory : IPlateReaderExtensionFactory
    {
        private readonly Func<string, IPlateReaderExtension> m_extensionFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="factory">Provider of extensions. Must not be null</param>
        public PlateReaderExtensionFactory(Func<string, IPlateReaderExtension> factory)
        {
            m_extensionFactory = factory;
        }

        /// <summary>
        /// Create a <see cref="IPlateReaderExtension"/> specified by the name and version
        /// </summary>
        /// <param name="ext">Extension to create</param>
        /// <param name="fileSystem">file system</param>
        /// <param name="logSource">Log source string</param>
        /// <returns>null if the requested <see cref="IPlateReaderExtension"/> is not available, otherwise the requested object</returns>
        public IPlateReaderExtension CreateExtension(Extension ext, IFileSystem fileSystem, string logSource)
        {
            IPlateReaderExtension extension = null;

            if (ext.IsAuto)
            {
                var conf = PlateReaderConfiguration.GetPlateReaderConfiguration(fileSystem);

                Extension version;

                // If the last requested manual option extension name matches the auto extension name, the version will match the last requested manual option extension version, too.
                if (conf.LastRequestedExtensionName.Equals(ext.Name))
                {
                    Log.LogInformation(logSource, $"Auto-configuration extension creation requested... Using last requested '{conf.LastRequestedExtensionName} - {conf.LastRequestedExtensionVersion}'");

                    version = SharpExtensions.Extensions.Where(e => e.Name.Equals(conf.LastRequestedExtensionName) && e.Version.Equals(conf.LastRequestedExtensionVersion) && !e.IsAuto).FirstOrDefault();
                }
                // If the last requested manual option extension name does NOT match the auto extension name, we have to choose between the default extension versions.
                else
                {
                    version = SharpExtensions.DefaultExtensions.Where(e => e.Type.Equals(ext.Type)).FirstOrDefault();

                    Log.LogInformation(logSource, $"Auto-configuration ({ext.Name}) extension creation requested... Using default version ({(version != null ? version.Version : "???")})");
                }

                if (version != null)
                {
                    extension = CreateExtension(version.Name, version.Version, logSource);
                }
            }
            else
            {
                extension = CreateExtension(ext.Name, ext.Version, logSource);
            }

            return extension;
        }

        /// <summary>
        /// Create a <see cref="IPlateReaderExtension"/> specified by the name and version
        /// </summary>
        /// <param name="name">Name of the extension to create. If <see langword="null"/> or <see cref="string.Empty"/> null will be returned</param>
        /// <param name="version">Version of the extension to create</param>
        /// <param name="logSource">Log source string</param>
        /// <returns>null if the requested <see cref="IPlateReaderExtension"/> is not available, otherwise the requested object</returns>
        public IPlateReaderExtension CreateExtension(string name, string version, string logSource)
        {
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }

            Log.LogInformation(logSource, (String.IsNullOrEmpty(version) ? $"Extension creation requested: {name}" : $"Extension creation requested: {name} - {version}"));

            return m_extensionFactory.Invoke(name);
        }
    }
}
