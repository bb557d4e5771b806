using System;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// One log record: sent by LogClient (JSON over UDP, DataContract over WCF), stored by Persistence,
    /// and filtered by a SearchCriteria.
    /// </summary>
    [DataContract]
    public class LogEntry
    {
        [NonSerialized]
        private Exception m_exception;

        public LogEntry()
        {
            Timestamp = DateTime.UtcNow;
            EnableSourceOnRegistration = true;
        }

        public LogEntry(SeverityLevels severity, string source, string message)
            : this()
        {
            Severity = severity;
            Source = source;
            Message = message;
        }

        /// <summary>
        /// The exception travels as its text (ExceptionText); the object itself is not serialized.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public Exception Exception
        {
            get { return m_exception; }
            set
            {
                m_exception = value;
                if (value != null)
                    ExceptionText = value.ToString();
            }
        }

        [JsonIgnore]
        [XmlIgnore]
        public bool Synchronous { get; set; }

        [DataMember]
        public string ExceptionText { get; set; }

        [DataMember]
        public int LogType { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public SeverityLevels Severity { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public bool EnableSourceOnRegistration { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as LogEntry);
        }

        public bool Equals(LogEntry entry)
        {
            if (entry == null) return false;
            if (ReferenceEquals(this, entry)) return true;
            if (GetHashCode() != entry.GetHashCode()) return false;
            return Timestamp.Equals(entry.Timestamp) && string.Equals(Message, entry.Message);
        }

        public override int GetHashCode()
        {
            return Timestamp.GetHashCode() + (Message == null ? 0 : Message.GetHashCode());
        }

        public byte[] Serialize()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }

        public static LogEntry Deserialize(byte[] data)
        {
            return JsonConvert.DeserializeObject<LogEntry>(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Whether this entry passes the search criteria: severity as a flag mask, then log type,
        /// inclusive UTC time bounds, and case-insensitive substring tests on source and on message
        /// (the message test also passes on the exception text).
        /// </summary>
        internal bool Match(SearchCriteria searchCriteria)
        {
            if ((searchCriteria.Severity & Severity) != Severity) return false;

            if (searchCriteria.LogType != null && searchCriteria.LogType.Value != LogType) return false;

            if (searchCriteria.LowerTimestamp != null && searchCriteria.LowerTimestamp.Value.ToUniversalTime() > Timestamp)
                return false;

            if (searchCriteria.UpperTimestamp != null && searchCriteria.UpperTimestamp.Value.ToUniversalTime() < Timestamp)
                return false;

            if (!string.IsNullOrEmpty(searchCriteria.Source) &&
                !(Source ?? string.Empty).ToLower().Contains(searchCriteria.Source.ToLower()))
                return false;

            if (!string.IsNullOrEmpty(searchCriteria.Message) &&
                !(Message ?? string.Empty).ToLower().Contains(searchCriteria.Message.ToLower()) &&
                !(ExceptionText ?? string.Empty).ToLower().Contains(searchCriteria.Message.ToLower()))
                return false;

            return true;
        }
    }
}
