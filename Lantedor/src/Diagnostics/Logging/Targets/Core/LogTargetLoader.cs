/*
 * Creates log targets from a named configuration file and keeps them in step with it. Load hooks
 * the global raw-change event and tries to read the section. Each configured type is then
 * instantiated, filtered by process and app domain, and initialized with its config. After a
 * successful read, section Changed events dispose and rebuild the targets. While reading fails, a
 * later change to a file of the same name triggers another attempt. A static registry tracks extra
 * loaders per file name.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lantedor.Configuration;
using Lantedor.Configuration.Core;
using Lantedor.Diagnostics.Logging.Core;

#endregion

namespace Lantedor.Diagnostics.Logging.Targets.Core
{
    public class LogTargetLoader
    {
        #region Public Fields

        /// <summary>
        /// Default configuration name, used whenever the constructor gets null or an empty string.
        /// </summary>
        public static readonly string ConfigFile = "LogTargets";

        #endregion

        #region Private Constants

        /// <summary>
        /// Extra loaders keyed by config file name. Every read and write of this dictionary locks
        /// on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, LogTargetLoader> s_additionalLogTargetLoaders =
            new Dictionary<string, LogTargetLoader>();

        #endregion Private Constants

        #region Private Fields

        private SectionContainer<LogTargetConfigs> m_logTargetConfigs;
        private readonly List<LogTarget> m_logTargets;
        private readonly string m_configFile;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Only checked in Load. Setting it to false later does not unload targets that are already
        /// running.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Default loader bound to ConfigFile. It does nothing until Load is called.
        /// </summary>
        public static LogTargetLoader Instance { get; } = new LogTargetLoader();

        public IEnumerable<LogTarget> LogTargets
        {
            get { return m_logTargets; }
        }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Rebuilds the targets from scratch: all current targets are disposed first, then the
        /// container's current section is read again.
        /// </summary>
        private void OnConfigurationChanged(object sender, SectionChangedEventArgs<LogTargetConfigs> e)
        {
            UnloadLogTargets();
            LoadLogTargets(m_logTargetConfigs.Section);
        }

        /// <summary>
        /// On success, the container's Changed event takes over reloads, and the raw-change handler
        /// is removed. On failure, that handler stays attached and m_logTargetConfigs is reset to
        /// null, so a later change to the matching file retries the whole load.
        /// </summary>
        private void TryLoadingLogTargets()
        {
            try
            {
                m_logTargetConfigs = GlobalConfigurationManager.Instance.GetSectionContainer<LogTargetConfigs>(m_configFile);
                LoadLogTargets(m_logTargetConfigs.Section);

                m_logTargetConfigs.Changed += OnConfigurationChanged;

                GlobalConfigurationManager.Instance.RawConfigurationChanged -= OnAnyConfigurationFileChanged;
            }
            catch (Exception exception)
            {
                EventLogService.WriteErrorEntry("Failed to load LogTargets.gconfig.\r\n\r\n" + exception);
                m_logTargetConfigs = null;
            }
        }

        private void OnAnyConfigurationFileChanged(object sender, ConfigurationChangedEventArgs e)
        {
            // File names are compared case-insensitively, so "logtargets" and "LogTargets" both
            // trigger a retry.
            if (string.Equals(e.ConfigurationName, m_configFile, StringComparison.OrdinalIgnoreCase))
                TryLoadingLogTargets();
        }

        private void LoadLogTargets(LogTargetConfigs configs)
        {
            // Each target is loaded in its own try block, so a bad entry is logged as a warning
            // and the remaining entries still load.
            foreach (var config in configs.LogTargets)
            {
                try
                {
                    LoadLogTarget(config);
                }
                catch (Exception exception)
                {
                    var type = config.AssemblyQualifiedType ?? "Unknown";

                    EventLogService.WriteWarningEntry("An exception occured while trying to load the log target '" + type + "'.\n\n" + exception);
                }
            }
        }

        private void LoadLogTarget(LogTargetConfig config)
        {
            string processFilter = null;
            string appDomainFilter = null;

            // If a filter key appears more than once, the last value wins because the loop keeps
            // overwriting it.
            foreach (var setting in config.Settings)
            {
                if (setting.Key.EqualsIgnoreCase("processFilter"))
                {
                    processFilter = setting.Value;
                }
                else if (setting.Key.EqualsIgnoreCase("appDomainFilter"))
                {
                    appDomainFilter = setting.Value;
                }
            }

            // The process filter accepts either form of the name. For a process named "Svc", both
            // "Svc" and "Svc.exe" match. A mismatch skips the target silently, without a warning.
            if (processFilter != null &&
                !processFilter.EqualsIgnoreCase(Process.GetCurrentProcess().ProcessName) &&
                !processFilter.EqualsIgnoreCase(Process.GetCurrentProcess().ProcessName + ".exe"))
            {
                return;
            }

            if (appDomainFilter != null && !appDomainFilter.EqualsIgnoreCase(Logger.AppDomainName))
                return;

            // With throwOnError set to true, an unknown type name throws here. A type that is not
            // a LogTarget fails the cast on the next line. Either exception is caught and logged
            // by LoadLogTargets.
            var type = Type.GetType(config.AssemblyQualifiedType, true);
            var target = (LogTarget)Activator.CreateInstance(type);
            target.Initialize(config);
            m_logTargets.Add(target);
        }

        /// <summary>
        /// Correctly dispose of all the targets
        /// </summary>
        private void UnloadLogTargets()
        {
            // A target that throws while disposing is logged, and the loop moves on. The list is
            // cleared only after every target has been tried.
            foreach (var logTarget in m_logTargets)
            {
                try
                {
                    logTarget.Dispose();
                }
                catch (Exception exception)
                {
                    EventLogService.WriteWarningEntry("An exception occured while trying to load the log target '" + logTarget.GetType().Name + "'.\n\n" + exception);
                }
            }
            m_logTargets.Clear();
        }

        #endregion Private Methods

        #region Public Methods

        public LogTargetLoader(string configFile = null)
        {
            m_configFile = string.IsNullOrEmpty(configFile) == false ? configFile : ConfigFile;

            m_logTargets = new List<LogTarget>();
        }

        public void Load()
        {
            if (!Enabled)
            {
                return;
            }

            // The raw-change subscription is made before the first attempt, so a failed first load
            // can still be retried when the file changes.
            GlobalConfigurationManager.Instance.RawConfigurationChanged += OnAnyConfigurationFileChanged;

            TryLoadingLogTargets();
        }

        public static void LoadAdditionalConfigFile(string configFile)
        {
            // Any earlier loader for the same file is torn down first, so the registry holds at
            // most one loader per name. Load itself runs outside the lock.
            UnloadAdditionalConfigFile(configFile);

            var loader = new LogTargetLoader(configFile);
            loader.Load();

            lock (s_additionalLogTargetLoaders)
            {
                s_additionalLogTargetLoaders[configFile] = loader;
            }
        }

        public static void UnloadAdditionalConfigFile(string configFile)
        {
            lock (s_additionalLogTargetLoaders)
            {
                LogTargetLoader loader;
                if (s_additionalLogTargetLoaders.TryGetValue(configFile, out loader))
                {
                    s_additionalLogTargetLoaders.Remove(configFile);
                    // Both change handlers are detached before the targets are disposed, so a
                    // configuration change arriving now cannot recreate targets for a file that is
                    // being unloaded.
                    GlobalConfigurationManager.Instance.RawConfigurationChanged -= loader.OnAnyConfigurationFileChanged;
                    if (loader.m_logTargetConfigs != null)
                        loader.m_logTargetConfigs.Changed -= loader.OnConfigurationChanged;
                    loader.UnloadLogTargets();
                }
            }
        }

        #endregion Public Methods
    }
}
