/*
 * Marks assemblies, classes or enums as excluded from backward-compatibility checks and works out
 * whether a given type is excluded. The provider overload of IsIgnored returns the raw flag, or
 * null when the attribute is absent. The Type overload looks at the type first, then walks up its
 * base chain, and falls back to its assembly last. ValidateThatItCanBeUsedForSerialization
 * enforces the opposite rule and requires an assembly-level attribute set to false.
 * XmlBackwardRunTimeAnalyzer reads the Ignore flag of this attribute when it decides whether to
 * warn.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// This attribute is only available when the analyze is enabled (in XmlBackwardRunTimeAnalyzer).
    /// The attribute can be ignored only for analyzing purpose. Do no use as normal runtime because this attribute does nothing.
    /// You should have a strong reason to ignore it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Enum, AllowMultiple = false, Inherited = true)]
    public class BackwardCompatibilityIgnoreAttribute : Attribute
    {
        /// <summary>
        /// True means excluded. A false value on a type lets it opt back in even when its base type
        /// or its assembly is ignored, because the type-level check runs first.
        /// </summary>
        public bool Ignore { get; private set; }

        public BackwardCompatibilityIgnoreAttribute(bool ignore)
        {
            Ignore = ignore;
        }

        /// <summary>
        /// A bare [BackwardCompatibilityIgnore] means Ignore is true.
        /// </summary>
        public BackwardCompatibilityIgnoreAttribute()
            : this(true)
        {
        }

        /// <summary>
        /// Returns null when no attribute is found, inherited ones included, and otherwise its
        /// Ignore flag. Callers can therefore tell "not marked" apart from "marked false".
        /// </summary>
        public static bool? IsIgnored(ICustomAttributeProvider reflectionObject)
        {
            var attribute = reflectionObject.GetCustomAttributes(typeof(BackwardCompatibilityIgnoreAttribute), true).OfType<BackwardCompatibilityIgnoreAttribute>().FirstOrDefault();
            return attribute?.Ignore;
        }

        public static bool IsIgnored(Type t)
        {
            // Recursion stops at null and at the framework roots object, ValueType and Enum, which
            // are never ignored. This is also the end case for the BaseType walk below.
            if (t == typeof(object) || t == null || t == typeof(ValueType) || t == typeof(Enum))
            {
                return false;
            }
            // We Check the type first (most specific)
            var typeOverride = t.GetCustomAttribute<BackwardCompatibilityIgnoreAttribute>()?.Ignore;
            // An explicit flag found for the type wins over base types and the assembly.
            if (typeOverride != null)
            {
                return (bool)typeOverride;
            }

            // If a parent type is ignored this type should be ignored too
            if (IsIgnored(t.BaseType))
            {
                return true;
            }

            // Reached only when the type has no attribute and no base type is ignored, so the
            // assembly flag decides. A missing assembly attribute counts as not ignored. Example:
            // class B : A, with only A marked [BackwardCompatibilityIgnore], returns true.
            var assemblyOverride = t.Assembly.GetCustomAttribute<BackwardCompatibilityIgnoreAttribute>()?.Ignore;
            return assemblyOverride == true;
        }

        /// <summary>
        /// Calls to this method are compiled only in builds that define the symbol DEBUGx. It
        /// throws unless the assembly declares the attribute with Ignore false and the type itself
        /// is either unmarked or marked false.
        /// </summary>
        [Conditional("DEBUGx")]
        public static void ValidateThatItCanBeUsedForSerialization(Type type)
        {
            var assemblyAttribute = type.Assembly.GetCustomAttributes(typeof(BackwardCompatibilityIgnoreAttribute), true);
            if (assemblyAttribute.Length == 0)
            {
                throw new InvalidOperationException(string.Format("The assembly [{0}] does not have the BackwardCompatibilityIgnoreAttibute defined.", type.Assembly.FullName));
            }
            if (((BackwardCompatibilityIgnoreAttribute)assemblyAttribute[0]).Ignore)
            {
                throw new InvalidOperationException(string.Format("The assembly [{0}] has been set to ignore backward compatibility serilization.  If this is not correct please set the attribute to false.", type.Assembly.FullName));
            }

            var typeAttributes = type.GetCustomAttributes(typeof(BackwardCompatibilityIgnoreAttribute), true);
            if (typeAttributes.Length == 0)
            {
                return;
            }
            if (((BackwardCompatibilityIgnoreAttribute)typeAttributes[0]).Ignore)
            {
                throw new InvalidOperationException(string.Format("The type [{0}] has been set to ignore backward compatibility serilization.  If this is not correct please set the attribute to false or remove it the attribute.", type.FullName));
            }
        }
    }
}
