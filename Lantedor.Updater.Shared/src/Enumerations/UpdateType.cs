namespace Lantedor.Updater.Shared.Enumerations
{
    /// <summary>
    /// Lists the kind of updates.
    /// </summary>    
    public enum UpdateType
    {
        /// <summary>
        /// The update is a hotfix.
        /// </summary>
        Hotfix = 0x00,

        /// <summary>
        /// The update is a release.
        /// </summary>
        Release = 0x01
    }
}
