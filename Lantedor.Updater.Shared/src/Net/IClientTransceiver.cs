using System;
using System.Net;
using Lantedor.Updater.Shared.Messaging;
using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Updater.Shared.Net
{
    /// <summary>
    /// Provides events and methods to operate upon a client that communicates over the network. 
    /// Generally, the first thing you must do when dealing with this interface is to connect with an external server via <see cref="Connect"/>.
    /// </summary>
    /// <typeparam name="TMessage">type of message that it can process.</typeparam>
    [SuppressMessage("Microsoft.Naming", "CA1715:IdentifiersShouldHaveCorrectPrefix", MessageId = "T")]
    public interface IClientTransceiver<in TMessage> : IDisposable where TMessage : IUpdaterMessage
    {
        /// <summary>
        /// Indicates whether the transceiver is connected or not.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets/sets the endpoint to connect to.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFields"), SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int", Justification = "This is a required type definition for the operation")]
        IPEndPoint IpEndPoint { get; set; }

        /// <summary>
        /// Occurs when the transceiver is connected to its peer.
        /// </summary>
        event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Occurs when the transceiver is disconnected from its peer.
        /// </summary>
        event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Occurs when the message is received.
        /// </summary>
        event EventHandler<MessagesReceivedEventArgs> MessagesReceived;

        /// <summary>
        /// Connects to the peer (synchronous attempt)
        /// </summary>
        void Connect();

        /// <summary>
        /// Asynchronously connects to the peer.
        /// </summary>
        void ConnectAsync();

        /// <summary>
        /// Disconnects from the peer (overrides IDisconnect.Disconnect)
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Sends a message to the peer.
        /// </summary>
        /// <param name="message">Message to send</param>
        void Send(TMessage message);
    }
}
