using System.Globalization;
using System.Net;

namespace Lantedor.Network.NetworkCapture
{
    public class CaptureFilter
    {
        private string m_captureExpression;

        public static readonly CaptureFilter FilterOnTCP = new CaptureFilter("tcp");
        public static readonly CaptureFilter FilterOnUDP = new CaptureFilter("udp");
        /// <summary>
        /// The empty expression is what CaptureConfig assigns as its default filter.
        /// </summary>
        public static readonly CaptureFilter NoFilter = new CaptureFilter(string.Empty);

        /// <summary>
        /// Filter expression.
        /// </summary>
        public string CaptureExpression
        {
            get { return m_captureExpression; }
            private set { m_captureExpression = value; }
        }

        /// <summary>
        /// The private constructor keeps every instance going through a preset or a Build method.
        /// </summary>
        private CaptureFilter(string captureExpression) { m_captureExpression = captureExpression; }

        public static CaptureFilter BuildSpecific(string captureExpression) { return new CaptureFilter(captureExpression); }

        /// <summary>
        /// IPAddress.Parse throws on a null or malformed string before any filter is built.
        /// </summary>
        public static CaptureFilter BuildAllFromIp(string ipAddress) { return CaptureFilter.BuildAllFromIp(IPAddress.Parse(ipAddress)); }

        public static CaptureFilter BuildAllFromIp(IPAddress ipAddress)
        {
            return new CaptureFilter(string.Format(CultureInfo.InvariantCulture, "host {0}", ipAddress));
        }

        public static CaptureFilter BuildTcpFromIp(IPAddress ipAddress)
        {
            return new CaptureFilter(string.Format(CultureInfo.InvariantCulture, "tcp and host {0}", ipAddress));
        }

        public static CaptureFilter BuildTcpFromIp(string ipAddress){ return CaptureFilter.BuildTcpFromIp(IPAddress.Parse(ipAddress)); }
    }
}
