/*
 * A small HTTP/1.x server on a TCP listener. Each connection is read on its own thread; a request
 * goes to the handler registered for its path (compared without case), or gets 404. The handler
 * answers through the HttpContext: it sets the response and closes it, streams through
 * ResponseStream, or hijacks the connection (RTSP over HTTP, MJPEG, event streams). A context the
 * handler neither closed nor hijacked is closed when the handler returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lantedor.Net.Streaming.CommunicationChannel;

namespace Lantedor.UnitSimulator.Common.Http
{
    public class HttpServer
    {
        private readonly Dictionary<string, HandleContext> m_handlers = new Dictionary<string, HandleContext>(StringComparer.OrdinalIgnoreCase);
        private readonly Logger m_logger;
        private TcpListener m_listener;
        private volatile bool m_running;

        public HttpServer(Logger logger = null)
        {
            m_logger = logger;
        }

        public int Port { get; private set; }

        public void Start(int port, bool httpsSupported)
        {
            if (httpsSupported && m_logger != null)
            {
                m_logger.Warning("HTTPS is not available in this server; serving plain HTTP on port " + port);
            }
            m_listener = new TcpListener(IPAddress.Any, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            m_running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "HttpServer:" + Port }.Start();
        }

        public void Stop()
        {
            m_running = false;
            if (m_listener != null)
            {
                m_listener.Stop();
            }
        }

        public void HandleHttpRequest(string path, HandleContext handler)
        {
            lock (m_handlers)
            {
                m_handlers[Normalize(path)] = handler;
            }
        }

        public void UnregisterHandler(string path)
        {
            lock (m_handlers)
            {
                m_handlers.Remove(Normalize(path));
            }
        }

        private static string Normalize(string path)
        {
            path = (path ?? string.Empty).Trim();
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }
            return path;
        }

        private void AcceptLoop()
        {
            while (m_running)
            {
                Socket socket;
                try
                {
                    socket = m_listener.AcceptSocket();
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                new Thread(() => Serve(socket)) { IsBackground = true, Name = "HttpConnection" }.Start();
            }
        }

        private void Serve(Socket socket)
        {
            var channel = new SocketCommunicationChannel(socket);
            HttpContext context = null;
            try
            {
                HttpRequest request = ReadRequest(socket);
                if (request == null)
                {
                    channel.Close();
                    return;
                }
                context = new HttpContext(request, channel);
                HandleContext handler;
                lock (m_handlers)
                {
                    m_handlers.TryGetValue(request.Url.AbsolutePath, out handler);
                }
                if (handler == null)
                {
                    context.Response.Status = HttpResponseStatusCodes.NotFound;
                }
                else
                {
                    handler(context);
                }
            }
            catch (HttpListenerException ex)
            {
                if (context != null && !context.IsHijacked)
                {
                    context.Response.Status = (HttpResponseStatusCodes)ex.ErrorCode;
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.Error("HTTP request failed: " + ex);
                }
                if (context != null && !context.IsHijacked && !context.IsClosed)
                {
                    context.Response.Status = HttpResponseStatusCodes.InternalServerError;
                }
            }
            finally
            {
                if (context == null)
                {
                    channel.Close();
                }
                else if (!context.IsHijacked && !context.IsClosed)
                {
                    context.Close();
                }
            }
        }

        private static HttpRequest ReadRequest(Socket socket)
        {
            var head = new MemoryStream();
            var one = new byte[1];
            // Reads the head byte by byte so nothing past it is consumed: the rest of the
            // connection may belong to a hijacking handler.
            while (true)
            {
                int read = socket.Receive(one, 0, 1, SocketFlags.None);
                if (read == 0)
                {
                    return null;
                }
                head.WriteByte(one[0]);
                long length = head.Length;
                if (length >= 4)
                {
                    byte[] data = head.GetBuffer();
                    if (data[length - 4] == '\r' && data[length - 3] == '\n' && data[length - 2] == '\r' && data[length - 1] == '\n')
                    {
                        break;
                    }
                }
                if (length > 65536)
                {
                    return null;
                }
            }
            string text = Encoding.ASCII.GetString(head.ToArray());
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
            {
                return null;
            }
            var request = new HttpRequest
            {
                MethodName = requestLine[0],
                Method = HttpRequest.ParseMethod(requestLine[0]),
                ReceivedFrom = (IPEndPoint)socket.RemoteEndPoint,
                ReceivedOn = (IPEndPoint)socket.LocalEndPoint
            };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    request.Header.AddHeaderField(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
                }
            }
            HttpHeaderField host = request.Header.GetHeaderField("Host");
            string authority = host != null ? host.Value : "localhost:" + request.ReceivedOn.Port;
            string target = requestLine[1];
            request.Url = new HttpUrl(target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? target : "http://" + authority + target);
            int contentLength = request.Header.ContentLength;
            // A tunnelled RTSP POST announces a length it never ends: its body stays on the
            // connection for the handler.
            HttpHeaderField contentType = request.Header.GetHeaderField("Content-Type");
            bool tunnelled = contentType != null && contentType.Value.StartsWith("application/x-rtsp-tunnelled", StringComparison.OrdinalIgnoreCase);
            if (!tunnelled && contentLength > 0 && contentLength < 1024 * 1024)
            {
                byte[] body = new byte[contentLength];
                int offset = 0;
                while (offset < contentLength)
                {
                    int read = socket.Receive(body, offset, contentLength - offset, SocketFlags.None);
                    if (read == 0)
                    {
                        break;
                    }
                    offset += read;
                }
                request.Body = Encoding.UTF8.GetString(body, 0, offset);
            }
            return request;
        }
    }

    public class HttpContext
    {
        private readonly ICommunicationChannel m_channel;
        private ResponseOutputStream m_responseStream;

        public HttpContext(HttpRequest request, ICommunicationChannel channel)
        {
            Request = request;
            Response = new HttpResponse(HttpResponseStatusCodes.OK);
            m_channel = channel;
        }

        public HttpRequest Request { get; private set; }

        public HttpResponse Response { get; private set; }

        public bool IsHijacked { get; private set; }

        public bool IsClosed { get; private set; }

        /// <summary>Writes go to the client after the response head; disposing it ends the response.</summary>
        public Stream ResponseStream
        {
            get
            {
                if (m_responseStream == null)
                {
                    m_responseStream = new ResponseOutputStream(this);
                }
                return m_responseStream;
            }
        }

        /// <summary>Takes the connection over: the server neither answers nor closes it.</summary>
        public ICommunicationChannel Hijack()
        {
            IsHijacked = true;
            return m_channel;
        }

        public void Close()
        {
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;
            try
            {
                if (m_responseStream == null || !m_responseStream.HeadSent)
                {
                    Response.Header.SetHeaderField("Connection", "close");
                    m_channel.Send(Response.ToByteArray());
                }
            }
            catch (Exception)
            {
                // client gone
            }
            finally
            {
                m_channel.Close();
            }
        }

        private sealed class ResponseOutputStream : Stream
        {
            private readonly HttpContext m_context;

            public ResponseOutputStream(HttpContext context)
            {
                m_context = context;
            }

            public bool HeadSent { get; private set; }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (!HeadSent)
                {
                    HeadSent = true;
                    m_context.Response.Header.SetHeaderField("Connection", "close");
                    m_context.m_channel.Send(m_context.Response.ToByteArray());
                }
                if (count > 0)
                {
                    byte[] data = new byte[count];
                    Buffer.BlockCopy(buffer, offset, data, 0, count);
                    m_context.m_channel.Send(data);
                }
            }

            public override void Flush()
            {
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    m_context.Close();
                }
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
