/*
 * Event payload carrying one PlateReaderClient, stored by the constructor as given, including
 * null, and read-only afterwards through NewClient.
 */
using System;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// A new client has requested the service as been captured.
    /// </summary>
    public class ClientAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the new client.
        /// </summary>
        public PlateReaderClient NewClient { get; private set; }

        public ClientAddedEventArgs(PlateReaderClient newClient)
        {
            NewClient = newClient;
        }
    }
}
