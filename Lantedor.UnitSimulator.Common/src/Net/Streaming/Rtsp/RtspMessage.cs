/*
 * RTSP/1.0 messages (RFC 2326): methods, status codes, requests and responses, their text form
 * and the parser that cuts them out of a received byte stream (skipping interleaved "$" frames).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Lantedor.Net.Streaming.Rtsp.Header;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.Net.Streaming.Rtsp
{
    public enum RtspMethodTypes
    {
        Unknown,
        OPTIONS,
        DESCRIBE,
        ANNOUNCE,
        SETUP,
        PLAY,
        PAUSE,
        TEARDOWN,
        GET_PARAMETER,
        SET_PARAMETER,
        REDIRECT,
        RECORD
    }

    public enum RtspResponseStatusCodes
    {
        Ok = 200,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        MethodNotAllowed = 405,
        SessionNotFound = 454,
        MethodNotValidInThisState = 455,
        HeaderFieldNotValidForResource = 456,
        InvalidRange = 457,
        UnsupportedTransport = 461,
        InternalServerError = 500,
        NotImplemented = 501,
        ServiceUnavailable = 503
    }

    /// <summary>The URL of a request; PathAndQuery can be replaced (the server keys streams by it).</summary>
    public class RtspUrl
    {
        public RtspUrl(Uri uri)
        {
            Uri = uri;
            Scheme = uri.Scheme;
            Host = uri.Host;
            Port = uri.IsDefaultPort || uri.Port < 0 ? 554 : uri.Port;
            AbsolutePath = uri.AbsolutePath;
            Query = uri.Query;
            PathAndQuery = uri.PathAndQuery;
        }

        public Uri Uri { get; private set; }

        public string Scheme { get; private set; }

        public string Host { get; private set; }

        public int Port { get; private set; }

        public string AbsolutePath { get; private set; }

        public string Query { get; private set; }

        public string PathAndQuery { get; set; }

        public override string ToString()
        {
            return Scheme + "://" + Host + ":" + Port + PathAndQuery;
        }
    }

    public abstract class RtspMessage
    {
        protected RtspMessage()
        {
            Header = new RtspHeader();
        }

        public RtspHeader Header { get; private set; }

        public string Body { get; set; }

        public IPEndPoint ReceivedFrom { get; set; }

        public void SetBody(string contentType, string body)
        {
            Header.SetHeaderField("Content-Type", contentType);
            Body = body;
        }

        protected abstract string StartLine { get; }

        public byte[] ToByteArray()
        {
            return HttpMessage.ToByteArray(StartLine, Header.HeaderFields, field => field.Name, Body, Encoding.UTF8);
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(ToByteArray());
        }

        /// <summary>
        /// Appends length bytes of data to pending and moves every complete message of pending to
        /// messages (locked while adding). Interleaved binary frames ('$', channel, 16-bit length)
        /// are skipped. Returns false when the data is not RTSP.
        /// </summary>
        public static bool Parse(byte[] data, int length, ref byte[] pending, IPEndPoint receivedFrom, IRtspUriBuilder uriBuilder, Queue<RtspMessage> messages)
        {
            byte[] buffer = new byte[(pending == null ? 0 : pending.Length) + length];
            if (pending != null)
            {
                Buffer.BlockCopy(pending, 0, buffer, 0, pending.Length);
            }
            Buffer.BlockCopy(data, 0, buffer, buffer.Length - length, length);
            int position = 0;
            bool valid = true;
            while (position < buffer.Length)
            {
                if (buffer[position] == (byte)'$')
                {
                    if (buffer.Length - position < 4)
                    {
                        break;
                    }
                    int frameLength = (buffer[position + 2] << 8) | buffer[position + 3];
                    if (buffer.Length - position < 4 + frameLength)
                    {
                        break;
                    }
                    position += 4 + frameLength;
                    continue;
                }
                if (buffer[position] == (byte)'\r' || buffer[position] == (byte)'\n')
                {
                    position++;
                    continue;
                }
                int headEnd = IndexOfHeadEnd(buffer, position);
                if (headEnd < 0)
                {
                    break;
                }
                string head = Encoding.UTF8.GetString(buffer, position, headEnd - position);
                RtspMessage message = ParseHead(head, receivedFrom, uriBuilder);
                if (message == null)
                {
                    valid = false;
                    position = headEnd + 4;
                    continue;
                }
                int contentLength = message.Header.ContentLength;
                if (buffer.Length - (headEnd + 4) < contentLength)
                {
                    break;
                }
                if (contentLength > 0)
                {
                    message.Body = Encoding.UTF8.GetString(buffer, headEnd + 4, contentLength);
                }
                position = headEnd + 4 + contentLength;
                lock (messages)
                {
                    messages.Enqueue(message);
                }
            }
            if (position >= buffer.Length)
            {
                pending = null;
            }
            else
            {
                pending = new byte[buffer.Length - position];
                Buffer.BlockCopy(buffer, position, pending, 0, pending.Length);
            }
            return valid;
        }

        private static int IndexOfHeadEnd(byte[] buffer, int start)
        {
            for (int i = start; i + 3 < buffer.Length; i++)
            {
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        private static RtspMessage ParseHead(string head, IPEndPoint receivedFrom, IRtspUriBuilder uriBuilder)
        {
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] startLine = lines[0].Split(new[] { ' ' }, 3);
            if (startLine.Length < 3)
            {
                return null;
            }
            RtspMessage message;
            if (startLine[0].StartsWith("RTSP/", StringComparison.Ordinal))
            {
                int status;
                if (!int.TryParse(startLine[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out status))
                {
                    return null;
                }
                message = new RtspResponse { Status = (RtspResponseStatusCodes)status };
            }
            else
            {
                if (!startLine[2].StartsWith("RTSP/", StringComparison.Ordinal))
                {
                    return null;
                }
                RtspMethodTypes method;
                if (!Enum.TryParse(startLine[0], false, out method))
                {
                    method = RtspMethodTypes.Unknown;
                }
                Uri uri;
                try
                {
                    uri = uriBuilder != null ? uriBuilder.Build(startLine[1]) : new Uri(startLine[1]);
                }
                catch (Exception)
                {
                    return null;
                }
                message = new RtspRequest { Method = method, MethodName = startLine[0], Url = new RtspUrl(uri) };
            }
            message.ReceivedFrom = receivedFrom;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    message.Header.AddHeaderField(RtspHeaderField.Create(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
                }
            }
            return message;
        }
    }

    public class RtspRequest : RtspMessage
    {
        public RtspMethodTypes Method { get; set; }

        public string MethodName { get; set; }

        public RtspUrl Url { get; set; }

        protected override string StartLine
        {
            get { return (MethodName ?? Method.ToString()) + " " + Url + " RTSP/1.0"; }
        }
    }

    public class RtspResponse : RtspMessage
    {
        public RtspResponseStatusCodes Status { get; set; }

        protected override string StartLine
        {
            get { return "RTSP/1.0 " + (int)Status + " " + ReasonPhrase(Status); }
        }

        public static string ReasonPhrase(RtspResponseStatusCodes status)
        {
            switch (status)
            {
                case RtspResponseStatusCodes.Ok: return "OK";
                case RtspResponseStatusCodes.BadRequest: return "Bad Request";
                case RtspResponseStatusCodes.NotFound: return "Not Found";
                case RtspResponseStatusCodes.SessionNotFound: return "Session Not Found";
                case RtspResponseStatusCodes.HeaderFieldNotValidForResource: return "Header Field Not Valid for Resource";
                case RtspResponseStatusCodes.InvalidRange: return "Invalid Range";
                case RtspResponseStatusCodes.UnsupportedTransport: return "Unsupported transport";
                case RtspResponseStatusCodes.NotImplemented: return "Not Implemented";
                case RtspResponseStatusCodes.InternalServerError: return "Internal Server Error";
                default: return status.ToString();
            }
        }
    }

    public class RtspConnectionException : Exception
    {
        public RtspConnectionException(string message)
            : base(message)
        {
        }
    }
}
