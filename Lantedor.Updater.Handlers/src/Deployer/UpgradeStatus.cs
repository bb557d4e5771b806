namespace Lantedor.Updater.Handlers.Deployer
{
    /// <summary>
    /// The different possible upgrade status sent to the deployer
    /// </summary>
    public enum UpgradeStatus
    {
        /// <summary>
        /// Updater is busy (it's normal because it downloads new files or it's rolling back).
        /// </summary>
        Busy,

        /// <summary>
        /// Updater is done updating/rolling back without errors.
        /// </summary>
        Completed,

        /// <summary>
        /// Updater is done updating/rolling back but there were errors.
        /// </summary>
        Error
    }
}
