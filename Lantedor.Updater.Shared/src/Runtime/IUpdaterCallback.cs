namespace Lantedor.Updater.Shared.Runtime
{
    /// <summary>
    /// Interface that defines where the updater must find the updater version number.
    /// </summary>
    public interface IUpdaterCallback
    {
        /// <summary>
        /// When, as a result of an update the Patroller application is reloaded or restarted, we need to check that its version matches with the expected one. 
        /// This is experienced thanks to this property. That way, Updater can ensure that the application was updated successfully.
        /// </summary>
        string Version { get; }
    }
}
