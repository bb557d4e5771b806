/*
 * Event payload carrying the PlateReaderClient to be removed. The constructor stores it unchecked,
 * and RemovedClient exposes it read-only afterwards.
 */
using System;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// A new client is requesting its removal from the service.
    /// </summary>
    public class ClientRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the client to be removed.
        /// </summary>
        public PlateReaderClient RemovedClient { get; private set; }

        public ClientRemovedEventArgs(PlateReaderClient removedClient)
        {
            RemovedClient = removedClient;
        }
    }
}
