#region

using System;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

#endregion

namespace QualaZo.Tools.Cuistot.Common.Logging {
    /// <summary>
    /// An Enumerable for logging purpose
    /// </summary>
    [DataContract]
    [Flags]
    public enum SeverityLevels {
        /// <summary>
        /// Not in use
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        None = 0,

        /// <summary>
        /// Informative message
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        Information = 1,

        /// <summary>
        /// A warning message
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        Warning = 2,

        /// <summary>
        /// A error message
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        Error = 4,

        /// <summary>
        /// A performance message
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        Performance = 8,

        /// <summary>
        /// A debugging  message
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        Debug = 16,

        /// <summary>
        /// Reset
        /// </summary>
        [EnumMember]
        [JsonConverter(typeof(StringEnumConverter))]
        Reset = 32,

        /// <summary>
        /// All messages
        /// </summary>
        All = Debug | Error | Information | Performance | Warning | Reset
    }
}
