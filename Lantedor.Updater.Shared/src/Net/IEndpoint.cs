using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Lantedor.Updater.Shared.Net
{
    /// <summary>
    /// This class implements a communication channel.    
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFields")]
    public interface IEndpoint : IDisposable
    {
        /// <summary>
        /// Occurs when the endpoint has made an asynchronous connection.
        /// </summary>
        event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Occurs when the endpoint has been disconnected.
        /// </summary>
        event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Occurs when the endpoint has received messages.
        /// </summary>
        event EventHandler<MessagesReceivedEventArgs> MessagesReceived;

        /// <summary>
        /// Indicates if the endpoint has handle dispose
        /// </summary>
        bool Disposed { get; }

        /// <summary>
        /// Indicates the version of 
        /// </summary>        
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        int MessageSerializerVersion { get; }

        /// <summary>
        /// Indicates if connected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the local IP end point of the installed socket
        /// </summary>
        IPEndPoint LocalIpEndPoint { get; }

        /// <summary>
        /// Gets the remote IP end point of the installed socket
        /// </summary>
        IPEndPoint RemoteIpEndPoint { get; }

        /// <summary>
        /// Attempts to connect to the end point.
        /// </summary>
        void Connect();

        /// <summary>
        /// Attempts to connect asynchronously to the end point.
        /// </summary>
        void ConnectAsync();
     
        /// <summary>
        /// Sends a piece of data.
        /// </summary>
        /// <param name="data">Bytes to be sent</param>
        void SendData(byte[] data);

        /// <summary>
        /// Sets the endpoint in the state where it waits for a message to be received.
        /// </summary>
        void StartWaitingForMessage();
    }
}
