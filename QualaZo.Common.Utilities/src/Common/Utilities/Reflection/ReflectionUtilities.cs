/*
 * Static reflection helpers. One measures a type's size by emitting a tiny IL method; the others
 * read custom attributes of one attribute type on a type or a property and report whether any of
 * them has its Exclude flag set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace QualaZo.Common.Utilities.Reflection
{
    /// <summary>
    /// Reflection helper methods.
    /// </summary>
    public class ReflectionUtilities
    {
        /// <summary>
        /// Determines the size of an object.
        /// </summary>
        public static int GetManagedSize(Type type)
        {
            // Each call creates a parameterless dynamic method that returns uint; its body is the
            // IL sizeof instruction for the given type followed by ret.
            var method = new DynamicMethod("GetManagedSizeImpl", typeof(uint), Type.EmptyTypes, false);
            var ilGenerator = method.GetILGenerator();

            // For a value type, sizeof gives its size in bytes; for a reference type it gives the
            // size of a reference, 4 or 8 bytes depending on the process.
            ilGenerator.Emit(OpCodes.Sizeof, type);
            ilGenerator.Emit(OpCodes.Ret);

            // The delegate runs once, and its uint result is converted to int inside checked, so a
            // value above int.MaxValue throws OverflowException.
            return checked((int)((Func<uint>)method.CreateDelegate(typeof(Func<uint>)))());
        }

        /// <summary>
        /// Determines whether the specified type has an obfuscation exclusion.
        /// </summary>
        public static bool HasObfuscationExclude(Type type)
        {
            // Passing false means only attributes declared on this type itself count, not those
            // inherited from base types.
            return HasObfuscationExclude(type.GetCustomAttributes(typeof(ObfuscationAttribute), false));
        }

        /// <summary>
        /// Determines whether the specified property has an obfuscation exclusion.
        /// </summary>
        public static bool HasObfuscationExclude(PropertyInfo propertyInfo)
        {
            return HasObfuscationExclude(propertyInfo.GetCustomAttributes(typeof(ObfuscationAttribute), false));
        }

        /// <summary>
        /// Determines if some custom attributes have an obfuscation exclusion.
        /// </summary>
        static bool HasObfuscationExclude(IEnumerable<object> customAttributes)
        {
            foreach (var attribute in customAttributes)
            {
                // The cast holds because both callers ask GetCustomAttributes for this one
                // attribute type. Any attribute with Exclude set gives true, and an empty list
                // gives false.
                var obfuscationAttribute = (ObfuscationAttribute)attribute;
                if (obfuscationAttribute.Exclude)
                    return true;
            }

            return false;
        }
    }
}
