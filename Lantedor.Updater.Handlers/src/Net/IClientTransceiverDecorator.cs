using System;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Handlers.Net
{
    /// <summary>
    /// This interface doesn't add any new methods to the already existing IClientTransceiver.
    /// Its purpose is to simplify creation of other decorators.
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    public interface IClientTransceiverDecorator<TMessage> : IClientTransceiver<TMessage>, IDisposable where TMessage : IUpdaterMessage
    {
        /// <summary>
        /// Sets the IClientTransceiver that is decorated.
        /// </summary>
        /// <param name="clientTransceiver">The decorated transceiver</param>
        void SetWrappedTransceiver(IClientTransceiver<TMessage> clientTransceiver);
    }
}
