/*
 * Attribute that attaches one fixed name string to a type, member, enum, interface or delegate; it
 * can be applied once per target and is inherited by derived classes when attributes are read with
 * inheritance.
 */
using System.Diagnostics.CodeAnalysis;
using System;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Identify native name for a type or it's property
    /// </summary>
    /// <remarks>Native name attribute add a capability to resolve
    /// uri and uri path by using name and not the assemly name of a type.</remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public class NativeNameAttribute : Attribute
    {
        private string m_sNativeName = string.Empty;

        /// <summary>
        /// Get the native name
        /// </summary>
        public string NativeName
        {
            get { return m_sNativeName; }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="sNativeName"></param>
        public NativeNameAttribute(string sNativeName)
        {
            // Stored as given, null included; there is no setter, so the name cannot change
            // afterwards.
            m_sNativeName = sNativeName;
        }
    }
}
