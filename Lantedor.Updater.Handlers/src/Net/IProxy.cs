using Lantedor.Updater.Shared.Messaging;

namespace Lantedor.Updater.Handlers.Net
{
    public interface IProxy
    {
        bool IsConnected { get; }
        bool SupportTimeoutDeactivation { get; }
        void Send(IUpdaterMessage message);

        void DeactivateTimeout();
    }
}
