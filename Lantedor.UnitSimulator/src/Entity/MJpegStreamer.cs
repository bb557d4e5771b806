/*
 * Streams JPEG frames over an HTTP channel taken from the context as one multipart/x-mixed-replace
 * response. The first Write sends the HTTP response header. Each call then sends one frame as a
 * part made of a boundary header, the image bytes and a CRLF. Close disposes the channel and
 * ignores any error.
 */
using System.Linq;
using System.Text;
using Lantedor.Net.Streaming.CommunicationChannel;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Entity
{
	/// <summary>
	///  Really oxymoronic, Mjpeg base on Http1.0.
	/// </summary> 
	public class MJpegStreamer
	{
		private readonly string m_mjpegHeaderTemplateFormat;
		private readonly ICommunicationChannel m_hijackedCommunicationChannel;

        private Encoding ContentEncoding
        {
            get { return Encoding.ASCII; }
        }
		public const string Boundary = "boundarySample";
		private readonly byte[] CR_LF_BYTES = Encoding.ASCII.GetBytes(SimulatorHelper.CRLF);

		private bool m_isFirstHttpMessage = true;

		public MJpegStreamer(HttpContext context)
		{
			// After this, every byte goes straight to this channel.
			m_hijackedCommunicationChannel = context.Hijack();

			var builder = new StringBuilder();
			builder.Append("--" + Boundary + "\r\n");
			builder.Append("Content-Type: image/jpeg\r\n");
			// {0} receives each frame's byte length. The blank line ends the part headers.
			builder.Append("Content-Length: {0}\r\n\r\n");
			m_mjpegHeaderTemplateFormat = builder.ToString();
		}

        public void Close()
        {
            try
            {
                m_hijackedCommunicationChannel?.Dispose();
            }
            catch { }
        }

		public int Write(byte[] image)
		{
			if (m_isFirstHttpMessage)
			{
				WriteHTTPHeader();
				m_isFirstHttpMessage = false;
			}

			WriteImage(image);

			// Counts only image bytes, not headers.
			return image.Length;
		}

		private void WriteHTTPHeader()
		{
			var httpResponse = new HttpResponse(HttpResponseStatusCodes.Ok);
			httpResponse.Header.AddHeaderField("Server", "Lantedor Server");
			httpResponse.Header.AddHeaderField("Date", System.DateTime.Now.ToLongDateString());
			// Parts begin with "--" plus this boundary.
			httpResponse.Header.AddHeaderField("Content-Type", SimulatorHelper.ContentTypeMultipartXMixedReplace + ";boundary=" + Boundary);

			byte[] file = httpResponse.ToByteArray();
			m_hijackedCommunicationChannel.Send(file);
		}

		private void WriteImage(byte[] image)
		{
			var msg = string.Format(m_mjpegHeaderTemplateFormat, image.Length);
			var header = ContentEncoding.GetBytes(msg);

			byte[] file = header.Concat(image).Concat(CR_LF_BYTES).ToArray();
			m_hijackedCommunicationChannel.Send(file);
		}
	}
}
