using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// ImpactLevel of notifications/events
    /// </summary>
    [DataContract]
    [Flags]
    public enum SeverityLevels
    {
        /// <summary>
        /// None impact/ severity
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        None  = 0x00,
        /// <summary>
        /// Informational notifications/system entries
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Information = 0x01,
        /// <summary>
        /// Notifications/system entries that indicate possibility of a problem
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Warning = 0x02,
        /// <summary>
        /// Unavoidable notifications/errors/system entries
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Error = 0x04,
        /// <summary>
        /// System performance related messages
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Performance = 0x08,
        /// <summary>
        /// Debug related entries
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Debug = 0x10,
        /// <summary>
        /// Messages that are used when a severity level needs to be reset.
        /// This value is used when subscription to flagged entities needs to be reset.
        /// </summary>
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Reset = 0x20,
        /// <summary>
        /// ImpactLevel Information + Warning + Error
        /// </summary>
        All =  SeverityLevels.Information | SeverityLevels.Warning | SeverityLevels.Error | SeverityLevels.Performance | SeverityLevels.Debug | SeverityLevels.Reset,
    }
}
