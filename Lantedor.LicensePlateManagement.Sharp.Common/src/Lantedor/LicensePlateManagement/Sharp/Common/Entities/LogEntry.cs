/*
 * Holds one log record and decides whether it passes a SearchCriteria filter. Construction stamps
 * the entry with the current UTC time. Two entries count as equal when their Message text and
 * Timestamp agree, with the message hash used as a quick first check. Match applies each filter in
 * turn and rejects at the first one that fails.
 */
using System;
using System.Xml.Serialization;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class LogEntry
    {
        #region Static Fields and Constants

        private static readonly XmlSerializerNamespaces Namespaces;

        #endregion

        #region Constructors and Destructors

        static LogEntry()
        {
            Namespaces = new XmlSerializerNamespaces();
            Namespaces.Add(string.Empty, string.Empty);
        }

        public LogEntry()
        {
            Timestamp = DateTime.UtcNow;
            EnableSourceOnRegistration = true;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Timestamp and
        /// EnableSourceOnRegistration get their defaults before the given fields are set.
        /// </summary>
        public LogEntry(SeverityLevelsEnum severity, string source, string message)
            : this()
        {
            Severity = severity;
            Source = source;
            Message = message;
        }

        #endregion

        #region Properties

        public bool EnableSourceOnRegistration { get; set; }

        public Exception Exception { get; set; }

        public string ExceptionText { get; set; }

        public int LogType { get; set; }

        public string Message { get; set; }

        public SeverityLevelsEnum Severity { get; set; }

        public string Source { get; set; }

        public bool Synchronous { get; set; }

        public DateTime Timestamp { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Compares the value of the current instance to the given log entry to see if it's the same object based on hashcode.
        /// </summary>
        /// <param name="obj">The object to compare therse content with.</param>
        /// <returns>true if the object is identical, otherwise false.</returns>
        public override bool Equals(object obj)
        {
            var entry = obj as LogEntry;
            // Any object that is not a LogEntry, including null, is unequal; otherwise the typed
            // overload decides.
            return entry == null ? false : Equals((LogEntry)obj);
        }

        /// <summary>
        /// Compares the value of the current instance to the given log entry to see if it's the same object based on hashcode.
        /// </summary>
        /// <param name="entry">The log entry to compare therse content with.</param>
        /// <returns>true if the object is identical, otherwise false.</returns>
        public bool Equals(LogEntry entry)
        {
            if (entry == null) return false;
            if (ReferenceEquals(this, entry)) return true;
            // Equal messages always give equal hashes, so differing hashes reject early; the full
            // check still compares Timestamp and Message.
            if (GetHashCode() != entry.GetHashCode()) return false;
            return Timestamp == entry.Timestamp && string.Equals(Message, entry.Message);
        }

        public override int GetHashCode()
        {
            // Hashes only Message, so entries equal by Timestamp and Message share a hash; a null
            // message hashes to 0.
            return Message != null ? Message.GetHashCode() : 0;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Determines whether this entry match the specified search criteria.
        /// </summary>
        /// <param name="searchCriteria">The search criteria.</param>
        /// <returns>true if entry is consistent with the search criteria</returns>
        internal bool Match(SearchCriteria searchCriteria)
        {
            // Severity acts as a flag mask: the entry passes only if every bit of its own severity
            // is present in the criteria, so a criteria severity of 0 rejects any entry whose
            // severity is nonzero.
            if ((searchCriteria.Severity & Severity) != Severity) return false;

            if (searchCriteria.LogType != null)
            {
                if (searchCriteria.LogType.Value != LogType) return false;
            }

            if (searchCriteria.LowerTimestamp != null)
            {
                // Both bounds are converted to UTC before being compared with Timestamp, which
                // defaults to UTC, and both are inclusive, so an entry stamped exactly at a bound
                // passes.
                if (searchCriteria.LowerTimestamp.Value.ToUniversalTime() > Timestamp)
                    return false;
            }

            if (searchCriteria.UpperTimestamp != null)
            {
                if (searchCriteria.UpperTimestamp.Value.ToUniversalTime() < Timestamp)
                    return false;
            }

            // Source and message filters are case-insensitive substring tests; a null field on the
            // entry is read as empty, so it fails any non-empty filter.
            if (!string.IsNullOrEmpty(searchCriteria.Source) &&
                !(Source ?? string.Empty).ToLower().Contains(searchCriteria.Source.ToLower()))
                return false;

            if (!string.IsNullOrEmpty(searchCriteria.Message))
            {
                // The message filter also passes when the text appears only in ExceptionText; for
                // example, "timeout" matches an entry with message "Read failed" whose exception
                // text contains "Timeout".
                if (!(Message ?? string.Empty).ToLower().Contains(searchCriteria.Message.ToLower()))
                {
                    if (!(ExceptionText ?? string.Empty).ToLower().Contains(searchCriteria.Message.ToLower()))
                        return false;
                }
            }

            return true;
        }

        #endregion
    }
}
