using System;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    ///     Provides data about a configuration that has changed.
    /// </summary>
    internal class ConfigurationChangedEventArgs : EventArgs
    {
        #region Properties

        /// <summary>
        ///     Gets the configuration name.
        /// </summary>
        /// <value>An object of type <see cref="string" />.</value>
        public string ConfigurationName { get; private set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConfigurationChangedEventArgs" /> class.
        /// </summary>
        /// <param name="configurationName">Configuration name to cache.</param>
        public ConfigurationChangedEventArgs(string configurationName)
        {
            ConfigurationName = configurationName;
        }

        #endregion Constructor
    }
}
