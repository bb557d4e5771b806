/*
 * Read-only key/value view over a target's configured settings, built once from the settings list.
 * Lookups are case-sensitive because the dictionary uses the default string comparer.
 */
#region

using System.Collections.Generic;

#endregion

namespace Lantedor.Diagnostics.Logging.Targets.Core
{
    public class LogTargetSettings
    {
        #region Private Fields

        private readonly Dictionary<string, string> m_settings;

        #endregion Private Fields

        #region Public Indexers

        /// <summary>
        /// A missing key returns null rather than throwing. Exists tells a missing key apart from a
        /// key that is present with a null value.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value;
                return m_settings.TryGetValue(key, out value) ? value : null;
            }
        }

        #endregion Public Indexers

        #region Internal Methods

        internal LogTargetSettings(List<LogTargetSetting> settings)
        {
            m_settings = new Dictionary<string, string>();
            foreach (var setting in settings)
            {
                // Add throws if a key is repeated or is null, so the constructor fails on such a
                // settings list.
                m_settings.Add(setting.Key, setting.Value);
            }
        }

        #endregion Internal Methods

        public bool Exists(string key)
        {
            return m_settings.ContainsKey(key);
        }
    }
}
