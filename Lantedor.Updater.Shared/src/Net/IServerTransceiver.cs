using System;
using System.Collections.Generic;
using Lantedor.Updater.Shared.Messaging;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Lantedor.Updater.Shared.Net
{
    /// <summary>
    /// Abstracts a transceiver that exhibits a server behavior.
    /// </summary>
    /// <typeparam name="TMessage">The message that can understand.</typeparam>
    public interface IServerTransceiver<TMessage> where TMessage : IUpdaterMessage
    {
        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>        
        bool IsConnected { get; }

        /// <summary>
        /// Identifies the end point on which the server might operate if ran.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings"), SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        IPEndPoint IpEndPoint { get; }

        /// <summary>
        /// Gets a collection of the connected endpoints.
        /// </summary>
        IEnumerable<IEndpoint> ConnectedEndpoints { get; }

        /// <summary>
        /// Occurs when a client is connected.
        /// </summary>
        event EventHandler<ClientConnectedEventArgs> ClientConnected;

        /// <summary>
        /// Occurs when a client has been disconnected.
        /// </summary>
        event EventHandler<ClientConnectedEventArgs> ClientDisconnected;

        /// <summary>
        /// Occurs when a message is received.
        /// </summary>
        event EventHandler<MessageReceivedEventArgs<TMessage>> MessageReceived;

        /// <summary>
        /// Releases the resources held by this instance.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Connects this instance.
        /// </summary>
        void Connect();

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="endpoints">The endpoints.</param>
        /// <param name="message">The message.</param>
        void SendMessage(IEnumerable<IEndpoint> endpoints, TMessage message);
    }
}
