/*
 * Adds a Contains overload that lets the caller choose culture and case rules.
 */
using System;

namespace Lantedor
{
    /// <summary>
    /// Provides methods that extend the .NET String Framework class.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Checks if a string contains the sequence of characters specified by some string.
        /// </summary>
        /// <param name="stringToTest">Input string.</param>
        /// <param name="stringToFind">String to search for.</param>
        /// <param name="comparer">Type of string comparer to use.</param>
        /// <returns>True if substring matches otherwise false.</returns>
        public static bool Contains(
            this string stringToTest,
            string stringToFind,
            StringComparison comparer)
        {
            // IndexOf returns 0 for an empty stringToFind, so that case yields true. A null
            // stringToTest throws NullReferenceException, and a null stringToFind throws
            // ArgumentNullException.
            return stringToTest.IndexOf(stringToFind, 0, comparer) >= 0;
        }
    }
}
