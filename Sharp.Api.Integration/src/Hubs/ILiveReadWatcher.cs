namespace Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi
{
    /// <summary>
    /// Pushes each new best plate to the LiveReadHub clients (implemented by LiveReadWatcher, which a
    /// LiveReadHub takes so that the watcher exists once a client connects).
    /// </summary>
    public interface ILiveReadWatcher
    {
    }
}
