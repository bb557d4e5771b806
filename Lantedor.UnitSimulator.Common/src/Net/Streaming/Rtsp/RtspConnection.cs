/*
 * One RTSP control connection over a communication channel. StartReceiving reads the channel
 * asynchronously; each read goes through ProcessReceivedData, which parses RTSP messages and fires
 * MessageReceived for each, or reports a reset when the peer closed or failed. As the server
 * callback of its requests it writes responses (with the request's CSeq and Session) and
 * interleaved RTP frames ('$', channel, 16-bit length, data) on the same channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Memory;
using Lantedor.Net.Streaming.CommunicationChannel;
using Lantedor.Net.Streaming.Rtsp.Server;

namespace Lantedor.Net.Streaming.Rtsp
{
    /// <summary>A lock usable in a using block: BlockingLock waits for it and releases on Dispose.</summary>
    public sealed class AsyncLock
    {
        private readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);

        public IDisposable BlockingLock
        {
            get
            {
                m_semaphore.Wait();
                return new Releaser(m_semaphore);
            }
        }

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim m_semaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                m_semaphore = semaphore;
            }

            public void Dispose()
            {
                SemaphoreSlim semaphore = Interlocked.Exchange(ref m_semaphore, null);
                if (semaphore != null)
                {
                    semaphore.Release();
                }
            }
        }
    }

    /// <summary>Trace output of the RTSP library.</summary>
    public sealed class RtspTrace
    {
        public static readonly RtspTrace Instance = new RtspTrace();

        public void TraceDebug(string message)
        {
            Debug.WriteLine("RTSP: " + message);
        }

        public void TraceInformation(string message)
        {
            Trace.TraceInformation("RTSP: " + message);
        }

        public void TraceInformation(Exception ex, string message)
        {
            Trace.TraceInformation("RTSP: " + message + " " + ex.Message);
        }

        public void TraceWarning(Exception ex, string message)
        {
            Trace.TraceWarning("RTSP: " + message + " " + ex.Message);
        }

        public void TraceError(Exception ex, string message)
        {
            Trace.TraceError("RTSP: " + message + " " + ex);
        }
    }

    public class RtspMessageReceivedEventArgs : EventArgs
    {
        public RtspMessageReceivedEventArgs(RtspConnection connection, RtspMessage message)
        {
            Connection = connection;
            Message = message;
        }

        public RtspConnection Connection { get; private set; }

        public RtspMessage Message { get; private set; }
    }

    public class RtspStreamEndArgs : EventArgs
    {
        public RtspStreamEndArgs(string session, string uri)
        {
            Session = session;
            Uri = uri;
        }

        public string Session { get; private set; }

        public string Uri { get; private set; }
    }

    public class RtspConnection : IRtspServerCallback, IDisposable
    {
        private const int ReceptionBufferSize = 16 * 1024;

        protected readonly AsyncLock SocketLockAsync = new AsyncLock();
        protected ICommunicationChannel m_workingCommunicationChannel;
        protected IBuffer m_receptionBuffer;
        protected byte[] m_messageParsingBuffer;
        protected readonly Queue<RtspMessage> m_receivedMessages = new Queue<RtspMessage>();

        public RtspConnection(ICommunicationChannel communicationChannel, IBufferPool bufferPool)
        {
            m_workingCommunicationChannel = communicationChannel;
            m_receptionBuffer = bufferPool.GetBuffer(ReceptionBufferSize, "RtspConnection");
            CommandTimeout = TimeSpan.Zero;
        }

        protected static RtspTrace Logger
        {
            get { return RtspTrace.Instance; }
        }

        public event EventHandler<RtspMessageReceivedEventArgs> MessageReceived;

        public event EventHandler ConnectionReset;

        public TimeSpan CommandTimeout { get; set; }

        public IRtspUriBuilder UriBuilder { get; set; }

        public bool IsDisposed { get; private set; }

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                try
                {
                    ICommunicationChannel channel = m_workingCommunicationChannel;
                    return channel == null ? null : channel.RemoteEndPoint as IPEndPoint;
                }
                catch (ObjectDisposedException)
                {
                    return null;
                }
            }
        }

        public void StartReceiving()
        {
            ICommunicationChannel channel = m_workingCommunicationChannel;
            if (channel == null || IsDisposed)
            {
                return;
            }
            try
            {
                channel.BeginReceive(m_receptionBuffer.Data, 0, Math.Min(ReceptionBufferSize, m_receptionBuffer.Data.Length), OnReceive, channel);
            }
            catch (Exception ex)
            {
                Logger.TraceInformation(ex, "StartReceiving failed");
                OnConnectionReset(null);
            }
        }

        private async void OnReceive(IAsyncResult result)
        {
            bool continueReception = await ProcessReceivedData(result, (ICommunicationChannel)result.AsyncState);
            if (continueReception)
            {
                StartReceiving();
            }
        }

        protected virtual async Task<bool> ProcessReceivedData(IAsyncResult result, ICommunicationChannel communicationChannel)
        {
            bool abortReception = false;
            try
            {
                using (SocketLockAsync.BlockingLock)
                {
                    if (m_workingCommunicationChannel == null || communicationChannel != m_workingCommunicationChannel)
                    {
                        return false;
                    }
                    int receivedBytes = m_workingCommunicationChannel.EndReceive(result);
                    if (receivedBytes > 0)
                    {
                        ParseMessage(m_receptionBuffer.Data, receivedBytes, ref m_messageParsingBuffer, RemoteEndPoint, m_receivedMessages);
                    }
                    else
                    {
                        abortReception = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceInformation(ex, "ReceiveAsyncCallback -> Exception...");
                abortReception = true;
            }

            if (IsDisposed)
            {
                return false;
            }
            if (abortReception)
            {
                OnConnectionReset(null);
                return false;
            }
            Queue<RtspMessage> captured;
            lock (m_receivedMessages)
            {
                captured = new Queue<RtspMessage>(m_receivedMessages);
                m_receivedMessages.Clear();
            }
            try
            {
                await FireMessageAsync(captured);
            }
            catch (Exception ex)
            {
                Logger.TraceError(ex, "ReceiveAsyncCallback -> Exception when notifying listeners of a received message...");
            }
            return true;
        }

        protected void ParseMessage(byte[] data, int length, ref byte[] parsingBuffer, IPEndPoint receivedFrom, Queue<RtspMessage> receivedMessages)
        {
            RtspMessage.Parse(data, length, ref parsingBuffer, receivedFrom, UriBuilder, receivedMessages);
        }

        protected Task FireMessageAsync(Queue<RtspMessage> messages)
        {
            EventHandler<RtspMessageReceivedEventArgs> handler = MessageReceived;
            foreach (RtspMessage message in messages)
            {
                if (handler != null)
                {
                    handler(this, new RtspMessageReceivedEventArgs(this, message));
                }
            }
            return Task.FromResult(true);
        }

        protected void OnConnectionReset(object state)
        {
            EventHandler handler = ConnectionReset;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #region IRtspServerCallback

        public IAsyncResult BeginSendResponse(RtspMessageReceivedEventArgs request, RtspResponse response, AsyncCallback callback, object state)
        {
            if (request != null && request.Message != null)
            {
                if (request.Message.Header.CSeq != null)
                {
                    response.Header.SetHeaderField("CSeq", request.Message.Header.CSeq);
                }
                string session = request.Message.Header.Session;
                if (session != null && response.Header.GetHeaderField("Session") == null)
                {
                    response.Header.Session = session;
                }
            }
            if (response.Header.GetHeaderField("Server") == null)
            {
                response.Header.AddHeaderField(new Header.RtspHeaderField("Server", "Lantedor Server"));
            }
            byte[] data = response.ToByteArray();
            ICommunicationChannel channel = m_workingCommunicationChannel;
            if (channel == null)
            {
                throw new RtspConnectionException("BeginSendResponse called in an invalid state.  Socket is not set.");
            }
            return channel.BeginSend(data, 0, data.Length, callback, state);
        }

        public void EndSendResponse(RtspMessageReceivedEventArgs request, IAsyncResult result)
        {
            try
            {
                ICommunicationChannel channel = m_workingCommunicationChannel;
                if (channel != null)
                {
                    channel.EndSend(result);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(ex, "EndSendResponse failed");
            }
        }

        public void SendData(int channelIdentifier, byte[] data, int offset, int length)
        {
            ICommunicationChannel channel = m_workingCommunicationChannel;
            if (channel == null || length > ushort.MaxValue)
            {
                return;
            }
            byte[] frame = new byte[4 + length];
            frame[0] = (byte)'$';
            frame[1] = (byte)channelIdentifier;
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
            Buffer.BlockCopy(data, offset, frame, 4, length);
            channel.Send(frame);
        }

        #endregion

        public void Close()
        {
            ICommunicationChannel channel = m_workingCommunicationChannel;
            if (channel != null)
            {
                try
                {
                    channel.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            Close();
            m_workingCommunicationChannel = null;
            if (m_receptionBuffer != null)
            {
                m_receptionBuffer.Release();
                m_receptionBuffer = null;
            }
        }
    }
}
