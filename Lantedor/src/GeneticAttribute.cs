/*
 * Declares three marker attributes that hold an optional reason string and may be applied
 * repeatedly to any kind of target. Because each is Conditional on DEBUG, a use of one is only
 * kept in compiled metadata when the code using it is built with DEBUG defined.
 */
using System;
using System.Diagnostics;

namespace Lantedor
{
    /// <summary>
    /// Unlike the two attributes below, this one has no parameterless constructor, so a reason must
    /// always be given.
    /// </summary>
    [Conditional("DEBUG"), AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public class CodeSmellAttribute : Attribute
    {
        // Fields
        public string Reason { get; private set; }

        // Methods
        /// <summary>
        /// Initializes a new instance of the <see cref="CodeSmellAttribute"/> class.
        /// </summary>
        /// <param name="reason">The reason.</param>
        public CodeSmellAttribute(string reason)
        {
            Reason = reason;
        }
    }

    [Conditional("DEBUG"), AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true) ]
    public class AwesomeAttribute : Attribute
    {
        // Fields
        public string Reason { get; private set; }

        // Constructors
        public AwesomeAttribute() { }

        public AwesomeAttribute(string reason)
        {
            Reason = reason;
        }
    }

        [Conditional("DEBUG"), AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public class SorryAttribute : Attribute
    {
        public string Reason { get; private set; }
        /// <summary>
        /// Leaves Reason null when no reason is given.
        /// </summary>
        public SorryAttribute() { }

        public SorryAttribute(string reason)
        {
            Reason = reason;
        }
    }
}
