using Newtonsoft.Json;
using System;
using System.Text;
using Lantedor.Updater.Shared.Communication.DataContracts.Notifications;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Represents Log information.
    /// </summary>
    public class LogEntry
    {
        private Exception m_exception;

        /// <summary>
        /// Initializes a new instance of the LogEntry class.
        /// </summary>
        public LogEntry()
        {
            Timestamp = DateTime.UtcNow;
            EnableSourceOnRegistration = true;
        }

        /// <summary>
        /// Initializes a new instance of the LogEntry class.
        /// </summary>
        /// <param name="severity">Gravity of the logged item.</param>
        /// <param name="source">Source of the logged item.</param>
        /// <param name="message">Logged item.</param>
        public LogEntry(SeverityLevels severity, string source, string message) : this()
        {
            Severity = severity;
            Source   = source;
            Message  = message;
        }

        public bool EnableSourceOnRegistration { get; set; }

        [JsonIgnore]
        public Exception Exception
        {
            get
            {
                return m_exception;
            }
            set
            {
                m_exception = value;

                if (value != null)
                {
                    ExceptionText = value.ToString();
                }
            }
        }
        public string    ExceptionText { get; set; }

        public int      LogType   { get; set; }
        public string   Message   { get; set; }

        /// <summary>
        /// Instruct the logger (if any) to treat the log synchronously or not.
        /// </summary>
        [JsonIgnore]
        public bool   Synchronous { get; set; }

        public SeverityLevels Severity  { get; set; }
        public string         Source    { get; set; }
        public DateTime       Timestamp { get; set; }

        /// <summary>
        /// Determine whether the specified LogEntry equals to the current one.
        /// </summary>
        /// <param name="entry">LogEntry to compare.</param>
        public bool Equals(LogEntry entry)
        {
            if (entry == null)
            {
                return false;
            }
            // If both are same instance.
            if (ReferenceEquals(this, entry))
            {
                return true;
            }
            // If both LogEntry don't share the same hash code, can't be equal.
            if (GetHashCode() != entry.GetHashCode())
            {
                return false;
            }

            return Timestamp == entry.Timestamp && string.Equals(Message, entry.Message);
        }

        /// <summary>
        /// Determine whether the specified LogEntry equals to the current one.
        /// </summary>
        /// <param name="obj">LogEntry to compare.</param>
        public override bool Equals(object obj)
        {
            return (Equals(obj as LogEntry));
        }

        public override int GetHashCode()
        {
            return Timestamp.GetHashCode() + (Message == null ? 0 : Message.GetHashCode());
        }

        /// <summary>
        /// Serializes a log entry using JSON format.
        /// </summary>
        public byte[] Serialize()
        {
            var jsonString = JsonConvert.SerializeObject(this);
            return Encoding.UTF8.GetBytes(jsonString);
        }

        /// <summary>
        /// Deserializes a log entry using JSON format.
        /// </summary>
        /// <param name="data">Data to deserialize.</param>
        public static LogEntry Unserialize(byte[] data)
        {
            var jsonString = Encoding.UTF8.GetString(data);
            return JsonConvert.DeserializeObject<LogEntry>(jsonString);
        }
    }
}
