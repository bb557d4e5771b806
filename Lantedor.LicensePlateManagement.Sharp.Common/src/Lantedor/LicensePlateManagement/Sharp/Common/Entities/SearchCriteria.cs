/*
 * Filter values that LogEntry.Match checks against an entry; it skips null or empty fields there,
 * but Severity always applies as a flag mask.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    /// <summary>
    /// Search criteria to retrieve log entries.
    /// </summary>
    public class SearchCriteria
    {
        #region Properties

        public bool Distinct { get; set; }

        public string ExceptionText { get; set; }

        public int? LogType { get; set; }

        public DateTime? LowerTimestamp { get; set; }

        public string Message { get; set; }

        public SeverityLevelsEnum Severity { get; set; }

        public string Source { get; set; }

        public int Top { get; set; }

        public DateTime? UpperTimestamp { get; set; }

        #endregion
    }
}
