/*
 * A connected byte stream (a TCP socket, or one hijacked from the HTTP server) with the
 * asynchronous Begin/End pattern the RTSP connections use and a blocking Send.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Lantedor.Net.Streaming.CommunicationChannel
{
    public interface ICommunicationChannel : IDisposable
    {
        bool Connected { get; }

        EndPoint RemoteEndPoint { get; }

        EndPoint LocalEndPoint { get; }

        IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

        int EndSend(IAsyncResult asyncResult);

        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

        int EndReceive(IAsyncResult asyncResult);

        int Send(byte[] buffer);

        void Close();
    }

    /// <summary>A channel over a connected socket.</summary>
    public class SocketCommunicationChannel : ICommunicationChannel
    {
        private readonly Socket m_socket;
        private readonly object m_sendLock = new object();

        public SocketCommunicationChannel(Socket socket)
        {
            m_socket = socket;
        }

        public virtual bool Connected
        {
            get { return m_socket.Connected; }
        }

        public virtual EndPoint RemoteEndPoint
        {
            get { return m_socket.RemoteEndPoint; }
        }

        public virtual EndPoint LocalEndPoint
        {
            get { return m_socket.LocalEndPoint; }
        }

        public virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            // Sends are written whole, in call order, so interleaved RTP and RTSP never mix.
            lock (m_sendLock)
            {
                SendAll(buffer, offset, size);
            }
            var result = new CompletedAsyncResult(state, size);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        public virtual int EndSend(IAsyncResult asyncResult)
        {
            return ((CompletedAsyncResult)asyncResult).Count;
        }

        public virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return m_socket.BeginReceive(buffer, offset, size, SocketFlags.None, callback, state);
        }

        public virtual int EndReceive(IAsyncResult asyncResult)
        {
            return m_socket.EndReceive(asyncResult);
        }

        public virtual int Send(byte[] buffer)
        {
            lock (m_sendLock)
            {
                SendAll(buffer, 0, buffer.Length);
            }
            return buffer.Length;
        }

        private void SendAll(byte[] buffer, int offset, int size)
        {
            while (size > 0)
            {
                int sent = m_socket.Send(buffer, offset, size, SocketFlags.None);
                offset += sent;
                size -= sent;
            }
        }

        public virtual void Close()
        {
            try
            {
                if (m_socket.Connected)
                {
                    m_socket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            m_socket.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>Base of channels carried over TLS.</summary>
    public abstract class SecureCommunicationChannel : SocketCommunicationChannel
    {
        protected SecureCommunicationChannel(Socket socket)
            : base(socket)
        {
        }
    }

    /// <summary>
    /// Hands out the given bytes on the first receive, then reads from the inner channel; sends go
    /// to the inner channel.
    /// </summary>
    public class InitialBufferCommunicationChannel : ICommunicationChannel
    {
        private readonly ICommunicationChannel m_inner;
        private byte[] m_initialBuffer;

        public InitialBufferCommunicationChannel(byte[] initialBuffer, ICommunicationChannel inner)
        {
            m_initialBuffer = initialBuffer;
            m_inner = inner;
        }

        public bool Connected
        {
            get { return m_inner.Connected; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return m_inner.RemoteEndPoint; }
        }

        public EndPoint LocalEndPoint
        {
            get { return m_inner.LocalEndPoint; }
        }

        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return m_inner.BeginSend(buffer, offset, size, callback, state);
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            return m_inner.EndSend(asyncResult);
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            byte[] initial = m_initialBuffer;
            if (initial != null && initial.Length > 0)
            {
                int count = Math.Min(size, initial.Length);
                Buffer.BlockCopy(initial, 0, buffer, offset, count);
                m_initialBuffer = count < initial.Length ? CopyRest(initial, count) : null;
                var result = new CompletedAsyncResult(state, count);
                if (callback != null)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => callback(result));
                }
                return result;
            }
            return m_inner.BeginReceive(buffer, offset, size, callback, state);
        }

        private static byte[] CopyRest(byte[] data, int from)
        {
            byte[] rest = new byte[data.Length - from];
            Buffer.BlockCopy(data, from, rest, 0, rest.Length);
            return rest;
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            var completed = asyncResult as CompletedAsyncResult;
            return completed != null ? completed.Count : m_inner.EndReceive(asyncResult);
        }

        public int Send(byte[] buffer)
        {
            return m_inner.Send(buffer);
        }

        public void Close()
        {
            m_inner.Close();
        }

        public void Dispose()
        {
            m_inner.Dispose();
        }
    }

    internal sealed class CompletedAsyncResult : IAsyncResult
    {
        private readonly System.Threading.ManualResetEvent m_event = new System.Threading.ManualResetEvent(true);

        public CompletedAsyncResult(object state, int count)
        {
            AsyncState = state;
            Count = count;
        }

        public int Count { get; private set; }

        public object AsyncState { get; private set; }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return m_event; }
        }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }
    }
}
