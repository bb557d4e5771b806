/*
 * SDP (RFC 4566) session and media descriptions: Parse splits the text into session lines and one
 * MediaDescriptor per "m=" line; attributes ("a=name:value" or "a=flag") can be read and set by
 * name. ToString writes the lines back in order with CRLF endings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lantedor.Net.Streaming.Sdp
{
    public class SdpAttributes
    {
        private readonly List<KeyValuePair<string, string>> m_items = new List<KeyValuePair<string, string>>();

        public string this[string name]
        {
            get
            {
                int index = IndexOf(name);
                return index < 0 ? null : m_items[index].Value;
            }
            set
            {
                int index = IndexOf(name);
                var item = new KeyValuePair<string, string>(name, value);
                if (index < 0)
                {
                    m_items.Add(item);
                }
                else
                {
                    m_items[index] = item;
                }
            }
        }

        public IEnumerable<string> Keys
        {
            get { return m_items.Select(i => i.Key).ToList(); }
        }

        public bool ContainsKey(string name)
        {
            return IndexOf(name) >= 0;
        }

        internal void Add(string line)
        {
            int colon = line.IndexOf(':');
            m_items.Add(colon < 0 ? new KeyValuePair<string, string>(line, null)
                                  : new KeyValuePair<string, string>(line.Substring(0, colon), line.Substring(colon + 1)));
        }

        private int IndexOf(string name)
        {
            return m_items.FindIndex(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Write(StringBuilder builder)
        {
            foreach (var item in m_items)
            {
                builder.Append("a=").Append(item.Key);
                if (item.Value != null)
                {
                    builder.Append(':').Append(item.Value);
                }
                builder.Append("\r\n");
            }
        }
    }

    public class MediaDescriptor
    {
        private readonly List<string> m_lines = new List<string>();

        public MediaDescriptor(string mediaLine)
        {
            MediaLine = mediaLine;
            Attributes = new SdpAttributes();
        }

        /// <summary>The value of the "m=" line, e.g. "video 0 RTP/AVP 96".</summary>
        public string MediaLine { get; set; }

        public string MediaType
        {
            get { return MediaLine.Split(' ')[0]; }
        }

        public SdpAttributes Attributes { get; private set; }

        internal void AddLine(string line)
        {
            m_lines.Add(line);
        }

        internal void Write(StringBuilder builder)
        {
            builder.Append("m=").Append(MediaLine).Append("\r\n");
            foreach (string line in m_lines)
            {
                builder.Append(line).Append("\r\n");
            }
            Attributes.Write(builder);
        }
    }

    public class SessionDescriptor
    {
        private readonly List<string> m_lines = new List<string>();
        private readonly List<MediaDescriptor> m_media = new List<MediaDescriptor>();

        public SessionDescriptor()
        {
            Attributes = new SdpAttributes();
        }

        public SdpAttributes Attributes { get; private set; }

        public IList<MediaDescriptor> Media
        {
            get { return m_media; }
        }

        public static SessionDescriptor Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            var descriptor = new SessionDescriptor();
            MediaDescriptor current = null;
            foreach (string raw in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length < 2 || line[1] != '=')
                {
                    throw new FormatException("Invalid SDP line: " + line);
                }
                string value = line.Substring(2);
                if (line[0] == 'm')
                {
                    current = new MediaDescriptor(value);
                    descriptor.m_media.Add(current);
                }
                else if (line[0] == 'a')
                {
                    (current == null ? descriptor.Attributes : current.Attributes).Add(value);
                }
                else if (current == null)
                {
                    descriptor.m_lines.Add(line);
                }
                else
                {
                    current.AddLine(line);
                }
            }
            return descriptor;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (string line in m_lines)
            {
                builder.Append(line).Append("\r\n");
            }
            Attributes.Write(builder);
            foreach (MediaDescriptor media in m_media)
            {
                media.Write(builder);
            }
            return builder.ToString();
        }
    }
}
