namespace QualaZo.Tools.Cuistot.Common.Logging
{
    using System;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml.Serialization;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents a single log entry that can be serialized and sent to a logger.
    /// </summary>
    [DataContract]
    public class LogEntry
    {
        #region Fields

        [NonSerialized]
        private Exception m_exception;

        #endregion Fields

        #region Properties

        /// <summary>
        /// EventLog.WriteEntry accepts an exception object as paramater.
        /// However I do not want to add a reference to the loggers from within the common layer.
        /// But, if Exception was DataContract They would be serialized and then deserialized from
        /// the UPD server into their original representation.
        /// Therefor the exception is serialized as an exception text. We can regenerate the exception
        /// at the logger level if we want.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public Exception Exception
        {
            set
            {
                this.m_exception = value;
                if (value != null)
                    this.ExceptionText = value.ToString();
            }
            get
            {
                return this.m_exception;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an entry is
        /// logged synchronously.
        /// </summary>
        /// <value>
        /// <c>true</c> if an entry is logged synchronously;
        /// otherwise, <c>false</c>.
        /// </value>
        [JsonIgnore]
        public bool Synchronous { get; set; }

        /// <summary>
        /// Gets or sets the exception text.
        /// </summary>
        /// <value>The exception text.</value>
        [DataMember]
        public string ExceptionText { get; set; }

        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        /// <value>The category.</value>
        [DataMember]
        public int LogType { get; set; }


        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the severity.
        /// </summary>
        /// <value>The severity.</value>
        [DataMember]
        public SeverityLevels Severity { get; set; }

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        [DataMember]
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        [DataMember]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// When set to false the source gets registered on demand and the loggers no longer have to
        /// pass this source.
        /// </summary>
        [DataMember]
        public bool EnableSourceOnRegistration { get; set; }

        #endregion Properties

        #region Methods

        public LogEntry()
        {
            this.Timestamp = DateTime.UtcNow;
            this.EnableSourceOnRegistration = true;
        }

        public LogEntry(SeverityLevels severity, String source, String message)
            : this()
        {
            this.Severity = severity;
            this.Source = source;
            this.Message = message;
        }

        #endregion Methods

        #region Overrides

        public override bool Equals(object obj)
        {
            if (!(obj is LogEntry))
                return false;

            return Equals((LogEntry)obj);
        }

        public bool Equals(LogEntry entry)
        {
            if (entry == null)
                return false;

            if (this == entry)
                return true;

            if (!object.Equals(this.GetHashCode(), entry.GetHashCode()))
                return false;

            if (!this.Timestamp.Equals(entry.Timestamp))
                return false;

            if (!string.Equals(this.Message, entry.Message))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hash = this.Timestamp.GetHashCode() +
                (this.Message == null ? 0 : this.Message.GetHashCode());

            return hash;
        }

        /// <summary>
        /// Creates a new Json string that represents the current object.
        /// </summary>
        /// <returns>Serialized object json.</returns>
        public byte[] Serialize()
        {
            var objectJson = JsonConvert.SerializeObject(this);
            return Encoding.UTF8.GetBytes(objectJson);
        }

        /// <summary>
        /// Creates a new object from a Json string.
        /// </summary>
        /// <param name="data">Serialized data.</param>
        /// <returns> A new instance of the object represented by the json text.</returns>
        public static LogEntry Deserialize(byte[] data)
        {
            return JsonConvert.DeserializeObject<LogEntry>(Encoding.UTF8.GetString(data));
        }
        #endregion Overrides
    }
}
