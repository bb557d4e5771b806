using System;
using System.Linq;
using System.Text;

namespace QualaZo.Common.Utilities.EnumUtility
{
    /// <summary>
    /// Reads and writes the text of enum values, flags included ("A, B" as Enum.ToString writes them).
    /// </summary>
    public static class EnumUtility
    {
        private const string Separator = ", ";

        /// <summary>
        /// The member names of an enum value text.
        /// </summary>
        public static string[] Split(string valueString)
        {
            return (valueString ?? string.Empty).Split(',').Select(name => name.Trim()).ToArray();
        }

        /// <summary>
        /// Adds a member name to a flags value text.
        /// </summary>
        public static void Append(StringBuilder builder, string name)
        {
            if (builder.Length > 0)
            {
                builder.Append(Separator);
            }
            builder.Append(name);
        }

        /// <summary>
        /// True when every member name of the text is a member of the enum type.
        /// </summary>
        public static bool IsDefined(Type enumType, string valueString)
        {
            var names = Enum.GetNames(enumType);
            var parts = Split(valueString);
            return parts.All(part => names.Contains(part));
        }
    }
}
