using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    /// Extension methods used in the implementation of the Lantedor Configuration Engine.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Returns an XML attribute with the specified name. If there is no match, returns null.
        /// </summary>
        /// <param name="element">The element to get the attributes from.</param>
        /// <param name="name">The name to match against the attribute names.</param>
        /// <param name="ignoreCase">Indicates to use a case sensitive or insensitive comparison.</param>
        public static XAttribute Attribute(this XElement element, XName name, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                return element.Attribute(name);
            }
            else
            {
                var attributes = element.Attributes();
                foreach (var attribute in attributes)
                {
                    if (attribute.Name.LocalName.Equals(name.LocalName, StringComparison.OrdinalIgnoreCase))
                    {
                        return attribute;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first element with the specified name. If there is no match, returns null.
        /// </summary>
        /// <param name="element">The element to get the children from.</param>
        /// <param name="name">The name to match against the children names.</param>
        /// <param name="ignoreCase">Indicates to use a case sensitive or insensitive comparison.</param>
        public static XElement Element(this XElement element, XName name, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                return element.Element(name);
            }
            else
            {
                var children = element.Elements();
                foreach (var child in children)
                {
                    if (child.Name.LocalName.Equals(name.LocalName, StringComparison.OrdinalIgnoreCase))
                    {
                        return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a lower camel case version of the string.
        /// </summary>
        public static string ToLowerCamelCase(this string s)
        {
            if (s.Length > 1)
            {
                return s.Substring(0, 1).ToLower(CultureInfo.InvariantCulture) + s.Substring(1);
            }
            return s.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts the amount of items in the collection by iterating through it.
        /// </summary>
        /// <param name="instance">The collection to count in.</param>
        /// <returns>The number of items in the collection.</returns>
        public static int Count(this IEnumerable instance)
        {
            int count = 0;
            IEnumerator enumerator = instance.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    count++;
                }
            }
            finally
            {
                enumerator.TryDispose();
            }
            return count;
        }
    }
}
