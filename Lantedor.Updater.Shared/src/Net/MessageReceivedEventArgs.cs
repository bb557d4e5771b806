/*
 * One message a server transceiver received, with the endpoint (client) it came from.
 */
using System;
using Lantedor.Updater.Shared.Messaging;

namespace Lantedor.Updater.Shared.Net
{
    public sealed class MessageReceivedEventArgs<TMessage> : EventArgs where TMessage : IUpdaterMessage
    {
        public IEndpoint Endpoint { get; private set; }

        public TMessage Message { get; private set; }

        public MessageReceivedEventArgs(IEndpoint endpoint, TMessage message)
        {
            Endpoint = endpoint;
            Message = message;
        }
    }
}
