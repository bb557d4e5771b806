using System;
using System.Linq;

namespace QualaZo.Tools.Cuistot.Gpack.Helpers
{
    /// <summary>
    /// Reads attributes put on enum members.
    /// </summary>
    public static class EnumAttributeExtensions
    {
        /// <summary>
        /// The first attribute of type <typeparamref name="T"/> on the member of <paramref name="value"/>, or null.
        /// </summary>
        public static T GetAttributeOfType<T>(this Enum value) where T : Attribute
        {
            var member = value.GetType().GetField(value.ToString());
            return member?.GetCustomAttributes(typeof(T), false).OfType<T>().FirstOrDefault();
        }
    }
}
