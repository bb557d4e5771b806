using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Attributes;
using QualaZo.Tools.Cuistot.Gpack.Helpers;
using System;
using System.Linq;
using System.Reflection;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers
{
    /// <summary>
    /// Toolset to work with nested enums.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Get serialized value.
        /// </summary>
        /// <returns>Serialized value.</returns>
        public static string GetEnumSerializedValue(Enum value)
        {
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(SigningValueAttribute), false);

            if (attributes.Length == 0)
            {
                return value.ToString();
            }

            return ((SigningValueAttribute)attributes[0]).Value;
        }

        /// <summary>
        /// Map an enum to a void constructor from its attribute value.
        /// </summary>
        /// <typeparam name="T">Attribute type to match.</typeparam>
        /// <param name="type">The <see cref="Enum"/> type.</param>
        /// <param name="value">The value.</param>
        /// <returns>{Enum.value} or {Enum}.</returns>
        public static Enum MapEnumFromAttributeValue<T>(Type type, string value) where T : ValueAttribute
        {
            if (!type.IsEnum) throw new ArgumentException("Invalid enum type.");

            if (string.IsNullOrWhiteSpace(value))
                return (Enum)Activator.CreateInstance(type);

            return Enum.GetValues(type).Cast<Enum>().FirstOrDefault(x => value.Equals(x.GetAttributeOfType<T>()?.Value, StringComparison.InvariantCultureIgnoreCase))
                   ?? (Enum) Activator.CreateInstance(type);
        }
    }
}
