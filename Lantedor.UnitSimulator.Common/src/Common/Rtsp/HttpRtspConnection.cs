/*
 * Carries RTSP control traffic tunnelled over HTTP. A client sends a GET request and gets back a
 * 200 response with the tunnelled content type; on a POST connection, the body and any bytes that
 * follow are base64 text carrying RTSP requests. ReceiveHttpRequest must be called first with the
 * parsed HTTP request. It answers a GET, or puts the body of a POST in front of the channel so it
 * is decoded like later data. It then raises NewSessionCookieReceived. After that,
 * ProcessReceivedData runs for each receive: it decodes POST data, parses RTSP messages and fires
 * them, or resets the connection on a close or an error.
 */
using Lantedor.Memory;
using Lantedor.Net.Streaming.CommunicationChannel;
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.UnitSimulator.Common.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Lantedor.UnitSimulator.Common.Rtsp
{
    /// <summary>
    /// Holds the session cookie, the HTTP method and the connection that raised the event; the
    /// parameterless constructor leaves all three unset.
    /// </summary>
    public class NewSessionCookieEventArgs : EventArgs
    {
        public HttpRtspConnection Connection { get; private set; }

        public HttpMethodTypes RequestType { get; private set; }

        public String SessionCookie { get; private set; }

        public NewSessionCookieEventArgs() { }

        public NewSessionCookieEventArgs(String sessionCookie, HttpMethodTypes requestType, HttpRtspConnection connection)
        {
            this.Connection = connection;
            this.RequestType = requestType;
            this.SessionCookie = sessionCookie;
        }
    }

    public class HttpRtspConnection : RtspConnection
    {
        /// <summary>
        /// Set by ReceiveHttpRequest; ProcessReceivedData reads its Method. If data arrives first,
        /// the null access is caught as a general exception and the connection is reset.
        /// </summary>
        private HttpRequest m_httpRequest;
        /// <summary>
        /// Created lazily. Its replacement fallbacks are empty strings, so invalid byte sequences
        /// are dropped instead of replaced.
        /// </summary>
        private Encoding m_utf8Encoding;
        /// <summary>
        /// Trailing bytes of a UTF-8 character split across reads; they are put in front of the
        /// next decoded batch.
        /// </summary>
        private byte[] m_incompleteUtf8 = null;
        /// <summary>
        /// Base64 characters left over when a chunk's length is not a multiple of 4; they are put
        /// in front of the next chunk.
        /// </summary>
        private String m_incompleteBase64 = null;

        public event EventHandler<NewSessionCookieEventArgs> NewSessionCookieReceived;
        public String SessionCookie
        {
            get
            {
                // Returns an empty string when no request has been received yet or the request has
                // no cookie.
                return m_httpRequest == null ? String.Empty : m_httpRequest.Header.SessionCookie ?? String.Empty;
            }
        }

        public HttpRtspConnection(IBufferPool bufferPool)
            : this((ICommunicationChannel)null, bufferPool)
        { }

        public HttpRtspConnection(ICommunicationChannel communicationChannel, IBufferPool bufferPool)
            : base(communicationChannel, bufferPool)
        { }

        /// <summary>
        /// Serialises the message and starts an asynchronous send, then returns without waiting for
        /// it to finish. Failures raised here, including a missing channel, are logged as warnings
        /// and never thrown to the caller.
        /// </summary>
        public virtual void SendMessage(HttpMessage message)
        {
            try
            {
                // Holding the socket lock orders the start of the send against channel replacement
                // in ReceiveHttpRequest.
                using (SocketLockAsync.BlockingLock)
                {
                    if (m_workingCommunicationChannel == null)
                    {
                        throw new RtspConnectionException("SendMessage called in an invalid state.  Socket is not set.");
                    }

                    var buffer = message.ToByteArray();

                    var sendChannel = m_workingCommunicationChannel;

                    AsyncCallback sendCallback = asyncResult =>
                    {
                        try
                        {
                            sendChannel.EndSend(asyncResult);
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceWarning(ex, "SendMessage : HTTP message failed");
                        }
                    };

                    sendChannel.BeginSend(buffer, 0, buffer.Length, sendCallback, null);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(ex, "SendMessage : HTTP message failed");
            }
        }

        public void ReceiveHttpRequest(HttpRequest request)
        {
            m_httpRequest = request;

            if (m_httpRequest.Method == HttpMethodTypes.Get)
            {
                // A GET connection gets its 200 response at once.
                SendHttpResponse();
            }
            else if (m_httpRequest.Method == HttpMethodTypes.Post && !String.IsNullOrEmpty(m_httpRequest.Body))
            {
                // ASCII is enough because the body is base64 text.
                var buffer = Encoding.ASCII.GetBytes(m_httpRequest.Body);
                using (SocketLockAsync.BlockingLock)
                {
                    if (m_workingCommunicationChannel == null)
                    {
                        // This exception reaches the caller, and NewSessionCookieReceived is not
                        // raised.
                        throw new ArgumentException("No working channel");
                    }
                    // Replaces the working channel with one built from the body bytes and the
                    // previous channel. Receives begun on the previous channel then fail the
                    // identity check in ProcessReceivedData and stop.
                    m_workingCommunicationChannel = new InitialBufferCommunicationChannel(buffer, m_workingCommunicationChannel);
                }
            }

            // Raised for every method, including a POST with an empty body.
            InvokeNewSessionCookieReceived(m_httpRequest.Header.SessionCookie);
        }

        /// <summary>
        /// Parses the received data and notifies the listeners of the received messages.
        /// Returns whether the reception must continue.
        /// </summary>
        protected async override Task<Boolean> ProcessReceivedData(IAsyncResult result, ICommunicationChannel communicationChannel)
        {
            // Decides in the finally block whether to reset the connection. Early returns inside
            // the try still run finally; with this flag false, queued messages are still fired,
            // but the false already chosen is what the method returns.
            bool abortReception = false;

            bool continueReception = false;

            try
            {
                using (SocketLockAsync.BlockingLock)
                {
                    // With no working channel, reception stops without a reset.
                    if (m_workingCommunicationChannel == null)
                    {
                        // We need to wait for connections to be disposed (not here!)... 
                        return false;
                    }

                    // This may have been set to the future of the current connection in 
                    // the process message handler if the TCP connection changed
                    if (communicationChannel != m_workingCommunicationChannel)
                    {
                        return false;
                    }

                    // Check if the client closing the connection properly (even if unexpected!!!!!)
                    if (!m_workingCommunicationChannel.Connected)
                    {
                        abortReception = true;
                        Logger.TraceInformation("ReceiveAsyncCallback -> Method called on shutdown.");
                        return false;
                    }

                    int receivedBytes = m_workingCommunicationChannel.EndReceive(result);

                    if (receivedBytes > 0)
                    {
                        // Copies exactly the bytes received, because the reception buffer may hold
                        // old data past that count.
                        var recievedData = m_receptionBuffer.Data.Take(receivedBytes).ToArray();

                        if (m_httpRequest.Method == HttpMethodTypes.Post)
                        {
                            // POST data is base64 and is decoded first; GET connections parse the
                            // raw bytes.
                            recievedData = DecodeBase64Buffer(recievedData);
                        }

                        // Passes the decoded length, because decoding changes the size compared
                        // with receivedBytes.
                        ParseMessage(recievedData, recievedData.Length, ref m_messageParsingBuffer, (IPEndPoint)m_workingCommunicationChannel.RemoteEndPoint, m_receivedMessages);
                    }
                    else
                    {
                        // Zero bytes means the peer closed the connection in an orderly way.
                        abortReception = true;
                        Logger.TraceInformation("ReceiveAsyncCallback -> Connection closed by remote communicationChannel.");
                    }
                }

            }
            catch (SocketException ex)
            {
                Logger.TraceInformation(ex, "ReceiveAsyncCallback -> SocketException...");
                abortReception = true;
            }
            catch (Exception ex)
            {
                Logger.TraceInformation(ex, "ReceiveAsyncCallback -> Exception...");
                abortReception = true;
            }
            finally
            {
                // A disposed connection is neither reset nor fed messages, and the method returns
                // false.
                if (!IsDisposed)
                {
                    if (abortReception)
                    {
                        try
                        {
                            Logger.TraceDebug("ReceiveAsyncCallback -> Connection resetted");
                            OnConnectionReset(null);
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceInformation(ex, "ReceiveAsyncCallback -> Exception when notifying listeners of a connection reset...");
                        }
                    }
                    else
                    {
                        Queue<RtspMessage> capturedReceivedMessages;
                        lock (m_receivedMessages)
                        {
                            // Copies and clears the queue under its lock, so firing happens
                            // outside the lock, and messages queued meanwhile go into the next
                            // batch.
                            capturedReceivedMessages = new Queue<RtspMessage>(m_receivedMessages);
                            m_receivedMessages.Clear();
                        }
                        try
                        {
                            // The socket lock was already released when its using block ended, so
                            // handlers run without holding it.
                            await FireMessageAsync(capturedReceivedMessages);
                        }
                        catch (Exception ex)
                        {
                            Logger.TraceError(ex, "ReceiveAsyncCallback -> Exception when notifying listeners of a received message...");
                        }
                        // Reception continues even if a handler threw.
                        continueReception = true;
                    }
                }
            }

            return continueReception;
        }

        /// <summary>
        /// Turns a chunk of base64 text into whole UTF-8 characters. It drops CR and LF, then
        /// decodes only complete 4-character groups, keeping any remainder. Text with inner padding
        /// is split into separate blocks, which are decoded one by one. Bytes that do not yet form
        /// a complete character are held back. Both leftovers carry over to the next call, so
        /// encoded groups and characters split across TCP reads are rejoined.
        /// </summary>
        private byte[] DecodeBase64Buffer(byte[] encodedBuffer)
        {
            if (m_utf8Encoding == null)
            {
                m_utf8Encoding = Encoding.GetEncoding("utf-8", new EncoderReplacementFallback(""), new DecoderReplacementFallback(""));
            }

            var stringData = m_utf8Encoding.GetString(encodedBuffer);

            stringData = stringData.Replace("\n", "");
            stringData = stringData.Replace("\r", "");
            if (m_incompleteBase64 != null)
            {
                stringData = m_incompleteBase64 + stringData;
                m_incompleteBase64 = null;
            }

            // For example, "QUJD" followed by "RA" is 6 characters: 6 % 4 = 2, so "RA" waits for
            // the next read and "QUJD" is decoded now.
            var incompleteDataLen = stringData.Length % 4;

            if (incompleteDataLen != 0)
            {
                m_incompleteBase64 = stringData.Substring(stringData.Length - incompleteDataLen);
                stringData = stringData.Substring(0, stringData.Length - incompleteDataLen);
            }
            // Lets blocks with padding be joined end to end. "QQ==QUI=" becomes "QQ= = QUI= ", and
            // then "QQ== QUI= ". Splitting gives "QQ==", "QUI=" and an empty piece, which decodes
            // to no bytes.
            stringData = stringData.Replace("=", "= ");
            stringData = stringData.Replace("= =", "==");

            var arrBase64String = stringData.Split(' ');

            List<byte> bytes = new List<byte>();

            if (m_incompleteUtf8 != null)
            {
                bytes.AddRange(m_incompleteUtf8);
                m_incompleteUtf8 = null;
            }

            foreach (var base64String in arrBase64String)
            {
                bytes.AddRange(Convert.FromBase64String(base64String));
            }

            var convertedBuffer = bytes.ToArray();

            // A round trip through the encoding drops an incomplete trailing sequence. For
            // example, if the bytes end with 0xC3, the first byte of a two-byte character, the
            // result is one byte shorter, and lengthDiff 1 keeps that byte for the next call.
            var validUtf8 = m_utf8Encoding.GetBytes(m_utf8Encoding.GetString(convertedBuffer));

            var lengthDiff = convertedBuffer.Length - validUtf8.Length;

            if (lengthDiff > 0)
            {
                m_incompleteUtf8 = convertedBuffer.Skip(convertedBuffer.Length - lengthDiff).ToArray();
            }

            return validUtf8;
        }

        private void InvokeNewSessionCookieReceived(String sessionCookie)
        {
            if (NewSessionCookieReceived != null)
            {
                // Uses the method of the stored request, so this requires ReceiveHttpRequest to
                // have set it.
                NewSessionCookieReceived(this, new NewSessionCookieEventArgs(sessionCookie, m_httpRequest.Method, this));
            }
        }

        /// <summary>
        /// Builds a header-only HTTP/1.0 200 response with Connection: close, no caching and the
        /// tunnelled RTSP content type, and sends it through SendMessage.
        /// </summary>
        private void SendHttpResponse()
        {
            var response = new HttpResponse(HttpResponseStatusCodes.OK);
            response.Version = new Http.HttpVersion(1, 0);
            response.Header.AddHeaderField(new HttpHeaderField("Server", "Lantedor Server"));
            response.Header.AddHeaderField(new HttpHeaderField("Connection", "close"));
            response.Header.AddHeaderField(new HttpHeaderField("Date", DateTime.UtcNow.ToString(System.Globalization.DateTimeFormatInfo.CurrentInfo.RFC1123Pattern)));
            response.Header.AddHeaderField(new HttpHeaderField("Cache-Control", "no-store"));
            response.Header.AddHeaderField(new HttpHeaderField("Content-Type", "application/x-rtsp-tunnelled"));

            SendMessage(response);
        }
    }
}
