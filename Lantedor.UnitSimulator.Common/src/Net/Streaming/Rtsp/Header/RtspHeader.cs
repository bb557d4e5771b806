/*
 * RTSP header fields (RFC 2326 section 12): the plain name/value field, the Transport field with
 * its parameters (12.39) and the Range field with clock (absolute) times (12.29), and the header
 * holding them with the CSeq and Session values the server reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Lantedor.Net.Streaming.Rtsp.Header
{
    public class RtspHeaderField
    {
        public RtspHeaderField(string name, string value)
        {
            Name = name;
            m_value = value;
        }

        private string m_value;

        public string Name { get; private set; }

        public virtual string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        internal static RtspHeaderField Create(string name, string value)
        {
            if (string.Equals(name, "Transport", StringComparison.OrdinalIgnoreCase))
            {
                return RtspHeaderTransport.Parse(value);
            }
            if (string.Equals(name, "Range", StringComparison.OrdinalIgnoreCase))
            {
                return RtspHeaderRange.Parse(value);
            }
            return new RtspHeaderField(name, value);
        }

        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }

    /// <summary>
    /// Transport: e.g. "RTP/AVP;unicast;client_port=5000-5001" (UDP) or
    /// "RTP/AVP/TCP;unicast;interleaved=0-1".
    /// </summary>
    public class RtspHeaderTransport : RtspHeaderField
    {
        public RtspHeaderTransport()
            : base("Transport", null)
        {
            Protocol = "RTP/AVP";
            Transport = "UDP";
            TransportMode = "unicast";
        }

        public string Protocol { get; set; }

        /// <summary>"UDP" or "TCP".</summary>
        public string Transport { get; set; }

        /// <summary>"unicast" or "multicast".</summary>
        public string TransportMode { get; set; }

        public IPAddress Destination { get; set; }

        public int PortRtp { get; set; }

        public int PortRtcp { get; set; }

        public int ClientPortRtp { get; set; }

        public int ClientPortRtcp { get; set; }

        public int ServerPortRtp { get; set; }

        public int ServerPortRtcp { get; set; }

        public int InterleavedFirst { get; set; }

        public int InterleavedSecond { get; set; }

        public int Ttl { get; set; }

        private readonly List<string> m_otherParameters = new List<string>();

        public override string Value
        {
            get
            {
                var builder = new StringBuilder();
                builder.Append(Protocol);
                if (Transport == "TCP")
                {
                    builder.Append("/TCP");
                }
                builder.Append(';').Append(TransportMode);
                if (Destination != null)
                {
                    builder.Append(";destination=").Append(Destination);
                }
                if (Transport == "TCP")
                {
                    builder.Append(";interleaved=").Append(InterleavedFirst).Append('-').Append(InterleavedSecond);
                }
                else if (TransportMode == "multicast")
                {
                    builder.Append(";port=").Append(PortRtp).Append('-').Append(PortRtcp);
                    if (Ttl > 0)
                    {
                        builder.Append(";ttl=").Append(Ttl);
                    }
                }
                else
                {
                    builder.Append(";client_port=").Append(ClientPortRtp).Append('-').Append(ClientPortRtcp);
                    if (ServerPortRtp > 0)
                    {
                        builder.Append(";server_port=").Append(ServerPortRtp).Append('-').Append(ServerPortRtcp);
                    }
                }
                foreach (string parameter in m_otherParameters)
                {
                    builder.Append(';').Append(parameter);
                }
                return builder.ToString();
            }
            set
            {
                throw new NotSupportedException("Set the Transport parameters instead.");
            }
        }

        public static RtspHeaderTransport Parse(string value)
        {
            var transport = new RtspHeaderTransport();
            // Only the first of several offered transports is taken.
            string first = value.Split(',')[0];
            string[] parts = first.Split(';');
            string[] spec = parts[0].Trim().Split('/');
            transport.Protocol = spec.Length >= 2 ? spec[0] + "/" + spec[1] : parts[0].Trim();
            transport.Transport = spec.Length >= 3 ? spec[2].ToUpperInvariant() : "UDP";
            for (int i = 1; i < parts.Length; i++)
            {
                string parameter = parts[i].Trim();
                int equal = parameter.IndexOf('=');
                string name = (equal < 0 ? parameter : parameter.Substring(0, equal)).ToLowerInvariant();
                string argument = equal < 0 ? null : parameter.Substring(equal + 1);
                switch (name)
                {
                    case "unicast":
                    case "multicast":
                        transport.TransportMode = name;
                        break;
                    case "destination":
                        IPAddress destination;
                        if (IPAddress.TryParse(argument, out destination))
                        {
                            transport.Destination = destination;
                        }
                        break;
                    case "port":
                        (transport.PortRtp, transport.PortRtcp) = ParseRange(argument);
                        break;
                    case "client_port":
                        (transport.ClientPortRtp, transport.ClientPortRtcp) = ParseRange(argument);
                        break;
                    case "server_port":
                        (transport.ServerPortRtp, transport.ServerPortRtcp) = ParseRange(argument);
                        break;
                    case "interleaved":
                        (transport.InterleavedFirst, transport.InterleavedSecond) = ParseRange(argument);
                        break;
                    case "ttl":
                        int ttl;
                        int.TryParse(argument, out ttl);
                        transport.Ttl = ttl;
                        break;
                    default:
                        transport.m_otherParameters.Add(parameter);
                        break;
                }
            }
            return transport;
        }

        private static (int Low, int High) ParseRange(string argument)
        {
            int low = 0, high = 0;
            if (argument == null)
            {
                return (low, high);
            }
            string[] bounds = argument.Split('-');
            int.TryParse(bounds[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out low);
            if (bounds.Length > 1)
            {
                int.TryParse(bounds[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out high);
            }
            else
            {
                high = low + 1;
            }
            return (low, high);
        }
    }

    /// <summary>Range: "clock=19961108T143720.25Z-..." (absolute) or npt; unset bounds are DateTime.MaxValue.</summary>
    public class RtspHeaderRange : RtspHeaderField
    {
        private const string ClockFormat = "yyyyMMdd'T'HHmmss.FF'Z'";
        private string m_rawValue;

        public RtspHeaderRange()
            : base("Range", null)
        {
            AbsoluteTimeStart = DateTime.MaxValue;
            AbsoluteTimeStop = DateTime.MaxValue;
        }

        public DateTime AbsoluteTimeStart { get; set; }

        public DateTime AbsoluteTimeStop { get; set; }

        public override string Value
        {
            get
            {
                if (m_rawValue != null)
                {
                    return m_rawValue;
                }
                if (AbsoluteTimeStart == DateTime.MaxValue || AbsoluteTimeStart == DateTime.MinValue)
                {
                    return "npt=0.000-";
                }
                return "clock=" + AbsoluteTimeStart.ToUniversalTime().ToString(ClockFormat, CultureInfo.InvariantCulture) + "-" +
                       (AbsoluteTimeStop == DateTime.MaxValue ? string.Empty : AbsoluteTimeStop.ToUniversalTime().ToString(ClockFormat, CultureInfo.InvariantCulture));
            }
            set
            {
                m_rawValue = value;
            }
        }

        public static RtspHeaderRange Parse(string value)
        {
            var range = new RtspHeaderRange { m_rawValue = value };
            string trimmed = value.Trim();
            if (trimmed.StartsWith("clock=", StringComparison.OrdinalIgnoreCase))
            {
                string[] bounds = trimmed.Substring(6).Split('-');
                range.AbsoluteTimeStart = ParseClock(bounds[0]);
                if (bounds.Length > 1 && bounds[1].Length > 0)
                {
                    range.AbsoluteTimeStop = ParseClock(bounds[1]);
                }
            }
            return range;
        }

        private static DateTime ParseClock(string text)
        {
            DateTime time;
            string[] formats = { "yyyyMMdd'T'HHmmss.FFFFFFF'Z'", "yyyyMMdd'T'HHmmss'Z'" };
            if (!DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                throw new ArgumentOutOfRangeException("AbsoluteBegin", text, "Invalid clock range");
            }
            return time;
        }
    }

    public class RtspHeaderFieldList : List<RtspHeaderField>
    {
        public override string ToString()
        {
            return string.Join("; ", this.Select(f => f.ToString()));
        }
    }

    public class RtspHeader
    {
        private readonly RtspHeaderFieldList m_fields = new RtspHeaderFieldList();

        public RtspHeaderFieldList HeaderFields
        {
            get { return m_fields; }
        }

        /// <summary>Each field as "Name: value".</summary>
        public IEnumerable<string> Headers
        {
            get { return m_fields.Select(f => f.ToString()).ToList(); }
        }

        public void AddHeaderField(RtspHeaderField field)
        {
            m_fields.Add(field);
        }

        public RtspHeaderField GetHeaderField(string name)
        {
            return m_fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void SetHeaderField(string name, string value)
        {
            m_fields.RemoveAll(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            m_fields.Add(new RtspHeaderField(name, value));
        }

        public int ContentLength
        {
            get
            {
                RtspHeaderField headerField = GetHeaderField("Content-Length");
                int length;
                return headerField != null && int.TryParse(headerField.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out length) ? length : 0;
            }
        }

        public string CSeq
        {
            get
            {
                RtspHeaderField headerField = GetHeaderField("CSeq");
                return headerField == null ? null : headerField.Value;
            }
        }

        /// <summary>The session id, without the ";timeout=" parameter.</summary>
        public string Session
        {
            get
            {
                RtspHeaderField headerField = GetHeaderField("Session");
                return headerField == null ? null : headerField.Value.Split(';')[0].Trim();
            }
            set
            {
                SetHeaderField("Session", value);
            }
        }
    }
}
