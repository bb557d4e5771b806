using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Requests
{
    /// <summary>
    /// Signature for the OnGreetingsReceived event.
    /// </summary>
    /// <param name="application">Application that sent the greetings.</param>
    public delegate void OnGreetingsReceived(Application application);
}
