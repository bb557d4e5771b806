/*
 * Reads a value out of an attribute placed on an enum member. The member's field is found by
 * reflection from its name, the single attribute of type T is taken from it, and the caller's
 * selector picks what to return.
 */
using System;
using System.Linq;

namespace Lantedor.Utils
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the value of the specific attribute of this enumeration instance.
        /// </summary>
        /// <typeparam name="T">The type representing the attribute class to which the extraction will be performed.</typeparam>
        /// <typeparam name="TExpected">The type representing the attribute which value will be returned.</typeparam>
        /// <param name="enumeration">The enumeration instance that the extension method acts upon</param>
        /// <param name="expression">A reference to the attribute which value will be returned</param>
        /// <returns>A reference to the expected attribute</returns>
        public static TExpected GetAttributeValue<T, TExpected>(this Enum enumeration, Func<T, TExpected> expression) where T : Attribute
        {
            var type = enumeration.GetType();
            var memInfo = type.GetMember(enumeration.ToString());
            // GetMember can match non-field members too; only the field is the enum constant that
            // carries the attributes.
            var attr = memInfo.Where(member => member.MemberType == System.Reflection.MemberTypes.Field).FirstOrDefault();
            if (attr == null)
            {
                return default(TExpected);
            }
            // Passing false means inherited attributes are not searched.
            var atts = attr.GetCustomAttributes(
                typeof(T), false).Cast<T>();
            // SingleOrDefault throws InvalidOperationException if the member carries T more than
            // once.
            var extractedValue = atts.SingleOrDefault();
            if (extractedValue != null)
            {
                return expression(extractedValue);
            }
            // Without the attribute, the selector is never called and default(TExpected) is
            // returned, such as null for a string.
            return default(TExpected);
        }
    }
}
