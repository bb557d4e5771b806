/*
 * The messages an endpoint or a client transceiver received in one read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Messaging;

namespace Lantedor.Updater.Shared.Net
{
    public sealed class MessagesReceivedEventArgs : EventArgs
    {
        public IEnumerable<IUpdaterMessage> Messages { get; private set; }

        public MessagesReceivedEventArgs(IEnumerable<IUpdaterMessage> messages)
        {
            Messages = messages.ToList();
        }
    }
}
