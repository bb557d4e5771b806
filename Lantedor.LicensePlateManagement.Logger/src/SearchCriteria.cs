/*
 * Holds the filter values for a log query and is marked as a data contract, so every DataMember
 * property goes through DataContractSerializer.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.LicensePlateManagement.Logger
{
    [DataContract]
    public class SearchCriteria
    {
        [DataMember]
        public string ExceptionText { get; set; }
        [DataMember]
        public int? LogType { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string Source { get; set; }
        /// <summary>
        /// SeverityLevels is a flags enum, so one criterion can hold several levels at once, e.g.
        /// Warning | Error = 6; unlike the nullable fields, it defaults to None (0).
        /// </summary>
        [DataMember]
        public SeverityLevels Severity { get; set; }
        [DataMember]
        public DateTime? LowerTimestamp { get; set; }
        [DataMember]
        public DateTime? UpperTimestamp { get; set; }
        [DataMember]
        public bool Distinct { get; set; }
        [DataMember]
        public int Top { get; set; }
    }
}
