using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Principal;

namespace Lantedor.Serialization
{
    /// <summary>
    /// Flags an interface as allowing synchronous calls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class AllowSynchronousCallsAttribute : Attribute
    {
        /// <summary>
        /// Whether the flagged interface is used in network calls.
        /// </summary>
        public bool IsUsedInNetworkCalls { get; set; }
    }
}
