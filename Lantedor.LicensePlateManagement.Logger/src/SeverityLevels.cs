/*
 * Severity flags with power-of-two values, so levels combine by bitwise OR, and they can be
 * serialized by both DataContract and Json.NET.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lantedor.LicensePlateManagement.Logger
{
    [Flags]
    [DataContract]
    public enum SeverityLevels
    {
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        None = 0,
        [EnumMember, JsonConverter(typeof (StringEnumConverter))]
        Information = 1,
        [EnumMember, JsonConverter(typeof (StringEnumConverter))]
        Warning = 2,
        [EnumMember, JsonConverter(typeof (StringEnumConverter))]
        Error = 4,
        [EnumMember, JsonConverter(typeof (StringEnumConverter))]
        Performance = 8,
        [EnumMember, JsonConverter(typeof (StringEnumConverter))]
        Debug = 16,
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Reset = 32,
        [EnumMember, JsonConverter(typeof(StringEnumConverter))]
        Verbose = 64,
        /// <summary>
        /// Because the values are distinct powers of two, adding them equals OR-ing them:
        /// 1+2+4+8+16 = 31. This leaves out None, Reset (32) and Verbose (64).
        /// </summary>
        All = Information + Warning + Error + Performance + Debug,
        /// <summary>
        /// 2 + 4 = 6, i.e. Warning | Error.
        /// </summary>
        Mandatory = Warning + Error
    }
}
