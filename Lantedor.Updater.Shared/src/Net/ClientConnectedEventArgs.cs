using System;

namespace Lantedor.Updater.Shared.Net {
    /// <summary>
    /// EventArgs which bring information about a client which has connected to the server.
    /// </summary>
    public sealed class ClientConnectedEventArgs : EventArgs {
        /// <summary>
        /// Gets the <see cref="IEndpoint"/> of the client who connected.
        /// </summary>
        public IEndpoint Endpoint { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientConnectedEventArgs"/> class.
        /// </summary>
        /// <param name="endpoint">The endpoint of the client.</param>
        public ClientConnectedEventArgs(IEndpoint endpoint) {
            Endpoint = endpoint;
        }
    }
}
