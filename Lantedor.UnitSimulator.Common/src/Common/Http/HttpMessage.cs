/*
 * HTTP/1.x messages as the simulator's HTTP server reads and writes them: method and status
 * codes, header fields, request (with the endpoints it came from and arrived on) and response,
 * serialized by ToByteArray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Lantedor.UnitSimulator.Common.Http
{
    public enum HttpMethodTypes
    {
        Unknown,
        Get,
        Post,
        Put,
        Delete,
        Head,
        Options,
        GET = Get,
        POST = Post,
        ePOST = Post
    }

    public enum HttpResponseStatusCodes
    {
        OK = 200,
        Ok = OK,
        NoContent = 204,
        BadRequest = 400,
        BAD_REQUEST = BadRequest,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        PreconditionFailed = 412,
        UnsupportedMediaType = 415,
        InternalServerError = 500,
        NotImplemented = 501,
        ServiceUnavailable = 503
    }

    public delegate void HandleContext(HttpContext context);

    public class HttpVersion
    {
        public HttpVersion(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; private set; }

        public int Minor { get; private set; }

        public override string ToString()
        {
            return "HTTP/" + Major + "." + Minor;
        }
    }

    public class HttpHeaderField
    {
        public HttpHeaderField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }

    public class HttpHeader
    {
        private readonly List<HttpHeaderField> m_fields = new List<HttpHeaderField>();

        public IList<HttpHeaderField> HeaderFields
        {
            get { return m_fields; }
        }

        public void AddHeaderField(HttpHeaderField field)
        {
            m_fields.Add(field);
        }

        public void AddHeaderField(string name, string value)
        {
            AddHeaderField(new HttpHeaderField(name, value));
        }

        public HttpHeaderField GetHeaderField(string name)
        {
            return m_fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void SetHeaderField(string name, string value)
        {
            HttpHeaderField headerField = GetHeaderField(name);
            if (headerField == null)
            {
                AddHeaderField(name, value);
            }
            else
            {
                headerField.Value = value;
            }
        }

        /// <summary>The x-sessioncookie that ties the GET and POST halves of an RTSP-over-HTTP tunnel.</summary>
        public string SessionCookie
        {
            get
            {
                HttpHeaderField headerField = GetHeaderField("x-sessioncookie");
                return headerField == null ? null : headerField.Value;
            }
        }

        public int ContentLength
        {
            get
            {
                HttpHeaderField headerField = GetHeaderField("Content-Length");
                int length;
                return headerField != null && int.TryParse(headerField.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length) ? length : 0;
            }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (HttpHeaderField field in m_fields)
            {
                builder.Append(field).Append("\r\n");
            }
            return builder.ToString();
        }
    }

    public abstract class HttpMessage
    {
        protected HttpMessage()
        {
            Header = new HttpHeader();
            Version = new HttpVersion(1, 1);
        }

        public HttpHeader Header { get; private set; }

        public HttpVersion Version { get; set; }

        public string Body { get; set; }

        public void SetBody(string contentType, string body)
        {
            Header.SetHeaderField("Content-Type", contentType);
            Body = body;
        }

        protected abstract string StartLine { get; }

        public byte[] ToByteArray()
        {
            return ToByteArray(StartLine, Header.HeaderFields, field => field.Name, Body, Encoding.ASCII);
        }

        /// <summary>Start line, header fields (Content-Length from the UTF-8 body), blank line, body; RtspMessage writes the same.</summary>
        internal static byte[] ToByteArray<TField>(string startLine, IEnumerable<TField> fields, Func<TField, string> nameOf, string bodyText, Encoding headEncoding)
        {
            byte[] body = string.IsNullOrEmpty(bodyText) ? new byte[0] : Encoding.UTF8.GetBytes(bodyText);
            var builder = new StringBuilder();
            builder.Append(startLine).Append("\r\n");
            foreach (TField field in fields)
            {
                if (!string.Equals(nameOf(field), "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Append(field).Append("\r\n");
                }
            }
            if (body.Length > 0)
            {
                builder.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            }
            builder.Append("\r\n");
            byte[] head = headEncoding.GetBytes(builder.ToString());
            byte[] all = new byte[head.Length + body.Length];
            Buffer.BlockCopy(head, 0, all, 0, head.Length);
            Buffer.BlockCopy(body, 0, all, head.Length, body.Length);
            return all;
        }
    }

    /// <summary>The absolute URL of a request (host from the Host header).</summary>
    public class HttpUrl : Uri
    {
        public HttpUrl(string url)
            : base(url)
        {
        }
    }

    public class HttpRequest : HttpMessage
    {
        public HttpMethodTypes Method { get; set; }

        public string MethodName { get; set; }

        public HttpUrl Url { get; set; }

        public IPEndPoint ReceivedFrom { get; set; }

        public IPEndPoint ReceivedOn { get; set; }

        protected override string StartLine
        {
            get { return MethodName + " " + Url.PathAndQuery + " " + Version; }
        }

        public static HttpMethodTypes ParseMethod(string method)
        {
            switch (method.ToUpperInvariant())
            {
                case "GET": return HttpMethodTypes.Get;
                case "POST": return HttpMethodTypes.Post;
                case "PUT": return HttpMethodTypes.Put;
                case "DELETE": return HttpMethodTypes.Delete;
                case "HEAD": return HttpMethodTypes.Head;
                case "OPTIONS": return HttpMethodTypes.Options;
                default: return HttpMethodTypes.Unknown;
            }
        }
    }

    public class HttpResponse : HttpMessage
    {
        public HttpResponse()
            : this(HttpResponseStatusCodes.OK)
        {
        }

        public HttpResponse(HttpResponseStatusCodes status)
        {
            Status = status;
        }

        public HttpResponseStatusCodes Status { get; set; }

        protected override string StartLine
        {
            get { return Version + " " + (int)Status + " " + ReasonPhrase(Status); }
        }

        public static string ReasonPhrase(HttpResponseStatusCodes status)
        {
            switch (status)
            {
                case HttpResponseStatusCodes.OK: return "OK";
                case HttpResponseStatusCodes.NoContent: return "No Content";
                case HttpResponseStatusCodes.BadRequest: return "Bad Request";
                case HttpResponseStatusCodes.NotFound: return "Not Found";
                case HttpResponseStatusCodes.MethodNotAllowed: return "Method Not Allowed";
                case HttpResponseStatusCodes.PreconditionFailed: return "Precondition Failed";
                case HttpResponseStatusCodes.UnsupportedMediaType: return "Unsupported Media Type";
                case HttpResponseStatusCodes.InternalServerError: return "Internal Server Error";
                case HttpResponseStatusCodes.ServiceUnavailable: return "Service Unavailable";
                default: return status.ToString();
            }
        }
    }
}
