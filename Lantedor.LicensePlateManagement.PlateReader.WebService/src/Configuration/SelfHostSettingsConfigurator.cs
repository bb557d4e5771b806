using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Configuration
{
    /// <summary>
    /// interface that allows the user to set properties to the selfhost.
    /// </summary>
    public interface ISelfHostSettingsConfigurator
    {
        /// <summary>
        /// Set the manager to use.
        /// </summary>
        void SetPlateReaderManager(IPlateReaderManager plateReaderManager);

        /// <summary>
        /// Set the updater.
        /// </summary>
        void SetWebUpdater(IWebUpdater webUpdater);
    }

    /// <summary>
    /// SelfHostSettingsConfigurator class.
    ///  This is the class used to set the plateReader settings.
    /// </summary>
    internal class SelfHostSettingsConfigurator : ISelfHostSettingsConfigurator
    {
       #region Public Methods

        /// <summary>
        /// SelfHostSettingsConfigurator constructor.
        /// </summary>
        /// <param name="baseSettings"></param>
        public SelfHostSettingsConfigurator(SelfHostSettings baseSettings)
        {
            // The configurator writes through to this shared settings object rather than holding
            // its own copy.
            m_baseSettings = baseSettings;
        }

        /// <summary>
        /// Set the new Plate reader manager.
        /// </summary>
        /// <param name="plateReaderManager">The new Plate Reader manager.</param>
        public void SetPlateReaderManager (IPlateReaderManager plateReaderManager)
        {
            // This goes through the property setter, so it disposes and rebuilds every helper,
            // even when the same manager is passed again.
            m_baseSettings.PlateReaderManager = plateReaderManager;
        }

        /// <summary>
        /// Set the new web Updater
        /// </summary>
        /// <param name="webUpdater"></param>
        public void SetWebUpdater(IWebUpdater webUpdater)
        {
            // Passing null here makes the settings fall back to a default updater on the next
            // read.
            m_baseSettings.WebUpdater = webUpdater;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Base SelfHostSettings Object ref.
        /// </summary>
        private readonly SelfHostSettings m_baseSettings;

        #endregion
    }
}
