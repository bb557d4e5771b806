using Lantedor.Diagnostics;
using Lantedor.Diagnostics.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    /// Class that allows to load configurations that were written using an XML based schema.
    /// </summary>
    public class ConfigurationManager : IDisposable
    {
        /// <summary>
        /// Used to specify the default extension of a configuration file.
        /// </summary>
        public static readonly string ConfigurationExtension = ".gconfig";

        /// <summary>
        /// Contains all loaded configurations.
        /// </summary>
        private readonly Dictionary<string, Configuration> m_configurations;

        /// <summary>
        /// The name of the GConfig folder lying right next to your application.
        /// </summary>
        public const string ConfigurationFilesFolderName = "ConfigurationFiles";
        /// <summary>
        /// Gets the local configuration path.
        /// </summary>
        public string ConfigurationFolder { get; private set; }

        /// <summary>
        /// Specifies a custom directory for configuration files
        /// </summary>
        public string ConfigurationFolderOverride { get; set; }

        /// <summary>
        /// Gets the default configuration for the host process
        /// </summary>
        public Configuration ExeConfiguration { get; private set; }

        /// <summary>
        /// Gets the specified section from the ExeConfiguration (the configuration file bearing the same name as the host's executable)
        /// </summary>
        public TSection GetExeConfigurationSection<TSection>()
        {
            return ExeConfiguration.GetSection<TSection>(ConfigurationClassAttribute.GetDefaultName(typeof(TSection)));
        }

        /// <summary>
        /// Gets the specified section from the requested configuration.
        /// </summary>
        public TSection GetConfigurationSection<TSection>(string configurationName)
        {
            return GetConfigurationSection<TSection>(configurationName, ConfigurationClassAttribute.GetDefaultName(typeof(TSection)));
        }

        /// <summary>
        /// Gets the specified section from the requested configuration.
        /// </summary>
        public TSection GetConfigurationSection<TSection>(string configurationName, string sectionName)
        {
            Configuration config;

            // If a sectionIdentifier key has been specified in the entense configuration file, it takes the priority and no named section will be looked up in the requested file
            if (!configurationName.StartsWith("#"))
            {
                // the lookup key in .exe.gconfig will be the same as the sectionName if the configurationName is the same as sectionName
                // if they are different, the lookup key will be [configurationName].[sectionName]
                var exeSectionName = GetExeSectionName(configurationName, sectionName);

                if (ExeConfiguration.HasSection(exeSectionName))
                    return ExeConfiguration.GetSection<TSection>(exeSectionName);
            }
            else
            {
                configurationName = configurationName.Replace("#", "");
            }

            config = this.GetConfiguration(configurationName);
            return config.GetSection<TSection>(sectionName);
        }

        private static string GetExeSectionName(string configurationName, string sectionName)
        {
            configurationName = configurationName.Replace(ConfigurationManager.ConfigurationExtension, string.Empty);

            return configurationName.Equals(sectionName, StringComparison.OrdinalIgnoreCase) ? sectionName : configurationName + "." + sectionName;
        }

        /// <summary>
        /// Overrides the applicatoin's configuration folder for testing purposes only.
        /// </summary>
        /// <param name="genVersion">The version of the Lantedor product under test, used to build the appDomain Key string</param>
        /// <param name="path">The new path, where the configurations reside for the testing purposes.</param>
        public static void OverrideConfigurationPathForLantedorVersion(System.Version genVersion, string path)
        {
            string key = ConfigurationManager.GetConfigurationPathOverrideAppDomainKey(genVersion);

            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                GlobalLogManager.GetClassLogger(typeof(ConfigurationManager)).TraceWarning(e, "Failed to override a ConfigurationFiles folder");
            }

            AppDomain.CurrentDomain.SetData(key, path);
        }

        /// <summary>
        /// Builds the appDomain key, used to override the configuration path for the passed in version
        /// </summary>
        public static string GetConfigurationPathOverrideAppDomainKey(System.Version version)
        {
            return "LANTEDOR_GCONFIG_PATH_" + version.ToString(2).Replace(".", "_");
        }

        /// <summary>
        /// Gets the raw configuration configuration changed.
        /// </summary>
        internal event EventHandler<ConfigurationChangedEventArgs> RawConfigurationChanged;

        private ConfigurationWatcher m_watcher;

        private ConfigurationWatcher m_overrideWatcher;

        /// <summary>
        /// Gets the list of configurations for which the current process will force root's application data folder instead of the ones that were given
        /// </summary>
        internal HashSet<string> ForceRootConfigurations { get; private set; }

        private string GetConfigurationFolderOverridePath()
        {
            string commonFolder = Path.Combine(ConfigurationFolder, "ConfigurationPath.gconfig");

            string result = null;
            if (File.Exists(commonFolder))
            {
                // New version of the ConfigurationPath.gconfig file
                try
                {
                    XDocument doc = XDocument.Load(commonFolder);
                    XElement configurationPath = doc.Element("configurationPath");

                    if (configurationPath == null)
                        throw new InvalidOperationException("Invalid ConfigurationPath.gconfig file");

                    var data = ConfigurationElement.ParseElement<ConfigurationPathSection>(configurationPath);

                    result = data.Path;

                    if (!Directory.Exists(result))
                        throw new InvalidOperationException("The specified configuration path does not exists.");

                    foreach (var config in data.ForceRootConfigurations)
                    {
                        ForceRootConfigurations.Add(config.Name);
                    }
                }
                catch (Exception ex)
                {
                    EventLogService.WriteErrorEntry("Unable to load configuration file folder" + Environment.NewLine + ex.ToString());
                    result = null;
                }
            }
            else
            {
                DirectoryInfo localConfigDir = new DirectoryInfo(ConfigurationFolder);
                commonFolder = Path.Combine(ConfigurationFolder, ConfigurationFilesFolderName);

                while (!Directory.Exists(commonFolder))
                {
                    DirectoryInfo parent = localConfigDir.Parent;
                    if (parent == null)
                    {
                        commonFolder = null;
                        break;
                    }
                    localConfigDir = parent;
                    commonFolder = Path.Combine(localConfigDir.FullName, ConfigurationFilesFolderName);
                }

                if (commonFolder == null && Directory.Exists(@"C:\ConfigurationFiles"))
                {
                    commonFolder = @"C:\ConfigurationFiles";
                }

                result = commonFolder;
            }

            return result;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ConfigurationManager"/> class.
        /// </summary>
        public ConfigurationManager() : this(GetDefaultConfigurationPath())
        {
        }

        private readonly object m_lock = new object();

        /// <summary>
        /// Creates a new instance of the <see cref="ConfigurationManager"/> class.
        /// </summary>
        /// <param name="configurationFolder">The configuration folder.</param>
        public ConfigurationManager(string configurationFolder)
        {
            ForceRootConfigurations = new HashSet<string>();

            ConfigurationFolder = configurationFolder;
            ConfigurationFolderOverride = GetConfigurationFolderOverridePath();

            m_configurations = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);
            m_watcher = new ConfigurationWatcher(ConfigurationFolder);
            m_watcher.ConfigurationChanged += OnWatcher_ConfigurationChanged;

            if (ConfigurationFolderOverride != null)
            {
                m_overrideWatcher = new ConfigurationWatcher(ConfigurationFolderOverride);
                m_overrideWatcher.ConfigurationChanged += OnWatcher_ConfigurationChanged;
            }

            string moduleName = Process.GetCurrentProcess().MainModule.ModuleName;
            moduleName = moduleName.Replace(".vshost", string.Empty);

            ExeConfiguration = GetConfiguration(moduleName);
        }

        /// <summary>
        /// Gets the configuration of the specified name.
        /// </summary>
        /// <param name="configurationName">The configuration name.</param>
        public Configuration GetConfiguration(string configurationName)
        {
            configurationName = configurationName.Replace(ConfigurationManager.ConfigurationExtension, string.Empty);

            lock (m_lock)
            {
                if (m_configurations.ContainsKey(configurationName))
                {
                    return m_configurations[configurationName];
                }
                var configuration = new Configuration(configurationName, this);

                if (!m_configurations.ContainsKey(configurationName))
                {
                    m_configurations.Add(configurationName, configuration);
                }

                return configuration;
            }
        }

        /// <summary>
        /// Gets the section container from the requested configuration.
        /// </summary>
        public SectionContainer<TSection> GetSectionContainer<TSection>(string configurationName)
        {
            return GetSectionContainer<TSection>(configurationName, ConfigurationClassAttribute.GetDefaultName(typeof(TSection)));
        }

        /// <summary>
        /// Gets the section container from the requested configuration.
        /// </summary>
        public SectionContainer<TSection> GetSectionContainer<TSection>(string configurationName, string sectionName)
        {
            return new SectionContainer<TSection>(this, configurationName, sectionName);
        }

        /// <summary>
        /// Sets the specifed section for the specified configuration and saves it immediately.
        /// </summary>
        public void SetConfigurationSection<TSection>(string configurationName, TSection sectionData)
        {
            Configuration configuration = (Configuration)GetConfiguration(configurationName);
            configuration.SetSection(sectionData);
        }

        /// <summary>
        /// Sets the specifed section for the specified configuration and saves it immediately.
        /// </summary>
        public void SetConfigurationSection<TSection>(string configurationName, string sectionName, TSection sectionData)
        {
            Configuration configuration = (Configuration)GetConfiguration(configurationName);
            configuration.SetSection(sectionName, sectionData);
        }

        /// <summary>
        /// Determines if there is a configuration on disk by the specified name.
        /// </summary>
        /// <param name="configurationName">The configuration name.</param>
        public bool ConfigurationExists(string configurationName)
        {
            configurationName = configurationName.Replace(ConfigurationManager.ConfigurationExtension, string.Empty);
            return Configuration.GetFilePath(configurationName, this) != null;
        }

        private void OnWatcher_ConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            var configuration = (Configuration)GetConfiguration(e.ConfigurationName);
            configuration.OnConfigurationChanged();

            RawConfigurationChanged.RaiseWithExceptionHandling(this, e);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (m_watcher != null)
            {
                m_watcher.ConfigurationChanged -= OnWatcher_ConfigurationChanged;
                m_watcher.Dispose();
                m_watcher = null;
            }

            if (m_overrideWatcher != null)
            {
                m_overrideWatcher.ConfigurationChanged -= OnWatcher_ConfigurationChanged;
                m_overrideWatcher.Dispose();
                m_overrideWatcher = null;
            }
        }

        private static string GetDefaultConfigurationPath()
        {
            string key = GetConfigurationPathOverrideAppDomainKey(Assembly.GetExecutingAssembly().GetName().Version);
            return AppDomain.CurrentDomain.GetData(key) as string ?? AppDomain.CurrentDomain.BaseDirectory; // Used to set a different base path in tests
        }
    }
}
