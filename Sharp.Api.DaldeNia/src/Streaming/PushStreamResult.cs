using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Streaming
{
    /// <summary>
    /// An answer whose body a callback writes for as long as it runs (an event or video stream): the
    /// callback gets the response stream and the request's abort token, and the answer ends when it returns.
    /// </summary>
    public class PushStreamResult : IHttpActionResult
    {
        private readonly Action<Stream, CancellationToken> m_onStreamAvailable;
        private readonly string m_contentType;
        private readonly CancellationToken m_requestAborted;

        public PushStreamResult(Action<Stream, CancellationToken> onStreamAvailable, string contentType, CancellationToken requestAborted)
        {
            m_onStreamAvailable = onStreamAvailable;
            m_contentType = contentType;
            m_requestAborted = requestAborted;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            var content = new PushStreamContent((stream, httpContent, context) => Task.Run(() => m_onStreamAvailable(stream, m_requestAborted)));
            content.Headers.Remove("Content-Type");
            content.Headers.TryAddWithoutValidation("Content-Type", m_contentType);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }
}
