/*
 * The process-wide configuration manager: .gconfig files of the ConfigurationFiles folder found
 * from the application's base directory (see ConfigurationManager).
 */
using Lantedor.Configuration.Core;

namespace Lantedor.Configuration
{
    public static class GlobalConfigurationManager
    {
        private static readonly object s_lock = new object();
        private static ConfigurationManager s_instance;

        public static ConfigurationManager Instance
        {
            get
            {
                lock (s_lock)
                {
                    return s_instance ?? (s_instance = new ConfigurationManager());
                }
            }
        }

        public static TSection GetConfigurationSection<TSection>(string configurationName)
        {
            return Instance.GetConfigurationSection<TSection>(configurationName);
        }

        public static TSection GetConfigurationSection<TSection>(string configurationName, string sectionName)
        {
            return Instance.GetConfigurationSection<TSection>(configurationName, sectionName);
        }
    }
}
