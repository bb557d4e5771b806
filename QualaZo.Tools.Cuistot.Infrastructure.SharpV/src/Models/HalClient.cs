/*
 * Sends text commands one per line over a local named pipe and reads exactly one reply line for
 * each. The constructor only creates the pipe, and Connect opens it and builds the reader and
 * writer, so Connect must run before any command. Every command method follows the same path: it
 * rejects calls after disposal, takes the lock without waiting, writes the command, reads one
 * line, and passes it to ValidateLine. Getters then convert the reply, and setters discard it.
 * Dispose closes the pipe, and after that every public method throws ObjectDisposedException.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Threading;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Models
{
    /// <summary>
    /// Represents a client which allows to send command and provide event to server
    /// </summary>
    public class HalClient : IDisposable, IHalClient
    {
        /// <summary>
        /// Guards one complete write-then-read exchange so that two commands never interleave on
        /// the same pipe. It is taken with TryEnter, so a concurrent caller fails at once instead
        /// of waiting.
        /// </summary>
        private readonly object m_clientLock;
        /// <summary>
        /// Created in the constructor and set to null by Dispose.
        /// </summary>
        private NamedPipeClientStream m_clientPipe;
        /// <summary>
        /// The reader and writer stay null until Connect creates them on top of the connected pipe.
        /// </summary>
        private StreamReader m_clientPipeReader;
        private StreamWriter m_clientPipeWriter;

        /// <summary>
        /// Set at the start of Dispose, so a repeated Dispose or the finalizer does nothing a
        /// second time.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="HalClient"/> class.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentNullException" />
        public HalClient()
        {
            // Only the pipe name is given, so the local machine is the server, and nothing
            // connects until Connect is called.
            m_clientPipe = new NamedPipeClientStream("SharpService");
            m_clientLock = new object();
            m_disposed = false;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="HalClient"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The managed resources were already released above, so the finalizer has nothing left
            // to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                m_disposed = true;

                // On the finalizer path (disposing false), the pipe and streams are left alone and
                // only the references are cleared below.
                if (disposing)
                {
                    // The reader and writer exist only after a successful Connect. Disposing them
                    // also disposes the pipe they wrap, and Close then closes the pipe whether or
                    // not it ever connected.
                    if (m_clientPipe.IsConnected)
                    {
                        m_clientPipeWriter?.Dispose();
                        m_clientPipeReader?.Dispose();
                    }

                    m_clientPipe.Close();
                }

                m_clientPipe = null;
                m_clientPipeReader = null;
                m_clientPipeWriter = null;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="HalClient"/> class.
        /// </summary>
        ~HalClient()
        {
            // Passes false so that managed objects, which may already be finalized, are not
            // touched.
            Dispose(false);
        }

        /// <summary>
        /// <see cref="IHalClient.Connect(int)"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        public void Connect(int timeout)
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            // When the pipe is already connected, a repeat Connect skips connecting and only
            // builds a new reader and writer on the same pipe. The timeout is in milliseconds.
            if (!m_clientPipe.IsConnected)
            {
                m_clientPipe.Connect(timeout);
            }

            m_clientPipeReader = new StreamReader(m_clientPipe);
            // AutoFlush pushes each command to the server at once. Without it, the command would
            // sit in the buffer while ReadLine waited for a reply that was never requested.
            m_clientPipeWriter = new StreamWriter(m_clientPipe) {AutoFlush = true};
        }

        /// <summary>
        /// <see cref="IHalClient.GetEnableHealthMonitor()"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public bool GetEnableHealthMonitor()
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            // TryEnter with no timeout returns false immediately when another thread is
            // mid-exchange, and that case is reported as BadReplyException rather than blocking.
            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                m_clientPipeWriter.WriteLine("GetEnableHealthMonitor()");
                // Blocks until the server sends a newline-terminated reply. Because each command
                // reads exactly one line, requests and replies stay paired.
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);

                // The validated reply text is turned into a bool by CommandManager.
                return CommandManager.ConvertReply<bool>(strStatus);
            }
            finally
            {
                // Runs even when the write, read or validation throws, so a failed exchange does
                // not leave the client permanently busy.
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// <see cref="IHalClient.GetEnableWatchdog()"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public bool GetEnableWatchdog()
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                // Same exchange as GetEnableHealthMonitor, with a different command text.
                m_clientPipeWriter.WriteLine("GetEnableWatchdog()");
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);

                return CommandManager.ConvertReply<bool>(strStatus);
            }
            finally
            {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// <see cref="IHalClient.GetHalServiceVersion()"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public string GetHalServiceVersion()
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                // The command text sent is GetVersion(), not the method name. The reply line is
                // returned as-is after validation, with no conversion.
                m_clientPipeWriter.WriteLine("GetVersion()");
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);

                return strStatus;
            }
            finally
            {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// <see cref="IHalClient.GetStatusLedUpdateMode()"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public bool GetStatusLedUpdateMode()
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                // Same exchange as the other bool getters. The reply is converted to bool, so the
                // update mode is two-valued here.
                m_clientPipeWriter.WriteLine("GetStatusLedUpdateMode()");
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);

                return CommandManager.ConvertReply<bool>(strStatus);
            }
            finally
            {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// <see cref="IHalClient.SetEnableHealthMonitor(bool)"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public void SetEnableHealthMonitor(bool state)
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                // The bool is formatted with its default text, so passing true sends the line
                // SetEnableHealthMonitor(True). The reply is read even though it is not returned,
                // because leaving it unread would make the next command read this reply.
                m_clientPipeWriter.WriteLine("SetEnableHealthMonitor({0})", state);
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);
            }
            finally
            {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// <see cref="IHalClient.SetEnableWatchdog(bool)"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public void SetEnableWatchdog(bool state)
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                // Same exchange as SetEnableHealthMonitor. Only an Error: reply has any effect on
                // the caller.
                m_clientPipeWriter.WriteLine("SetEnableWatchdog({0})", state);
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);
            }
            finally
            {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// <see cref="IHalClient.SetStatusLedUpdateMode(bool)"/>
        /// </summary>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="BadReplyException"></exception>
        public void SetStatusLedUpdateMode(bool state)
        {
            if (m_disposed)
                throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock))
            {
                throw new BadReplyException("Resource busy.");
            }

            try
            {
                // Same exchange as the other setters. For example, passing false sends
                // SetStatusLedUpdateMode(False).
                m_clientPipeWriter.WriteLine("SetStatusLedUpdateMode({0})", state);
                string strStatus = m_clientPipeReader.ReadLine();

                ValidateLine(strStatus);
            }
            finally
            {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Turns a server error reply into an exception and lets any other line pass through
        /// untouched.
        /// </summary>
        private void ValidateLine(string line)
        {
            if (line == null)
            {
                throw new BadReplyException("Connection closed.");
            }

            if (line.StartsWith("Error:"))
            {
                // The prefix Error: is six characters long, so Substring(6) keeps everything after
                // it. For example, the reply Error: busy yields the message " busy", with its
                // leading space kept.
                throw new BadReplyException(line.Substring(6));
            }
        }

        /// <summary>
        /// <see cref="Exception"/> when bad response from host.
        /// </summary>
        [Serializable]
        public class BadReplyException : Exception
        {
            /// <summary>
            /// Constructs a new BadReplyException
            /// </summary>
            public BadReplyException()
            {
            }

            /// <summary>
            /// Constructs a new BadReplyException and use the given message.
            /// </summary>
            public BadReplyException(string message) : base(message)
            {
            }

            /// <summary>
            /// Constructs a new BadReplyException and use the message and innerexception provided.
            /// </summary>
            public BadReplyException(string message, Exception inner) : base(message, inner)
            {
            }

            /// <summary>
            /// Constructs a new BadReplyException and use the given serialization based parameters.
            /// </summary>
            protected BadReplyException(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }
        }
    }
}
