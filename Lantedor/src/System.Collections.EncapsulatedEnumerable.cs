/*
 * Offers one extension method that passes any IEnumerable<T> to the EncapsulatedEnumerable<T>
 * constructor. The result is returned typed only as IEnumerable<T>, so callers see just the
 * interface.
 */
using System;
using System.Collections.Generic;

namespace Lantedor
{
    /// <summary>
    /// Provides extensions methods to the System.Collections.Generic.IEnumerable interface.
    /// This file should not include the other extensions classes such as the IList is a different feature
    /// </summary>
    public static class EncapsulatedEnumerable
    {
        /// <summary>
        /// Wrap the enumerable in a strongly typed enumerable to make sure not to encapsulate another encapsulated enumerable.
        /// This triggers only the creation of an enumerator, i.e. no code execution before the GetEnumerator method is called.
        /// </summary>
        /// <typeparam name="T">Type of the objects.</typeparam>
        /// <param name="enumerable">Enumerable object on which to call the method.</param>
        /// <returns>An enumerable encapsulating the given enumerable.</returns>
        public static IEnumerable<T> Encapsulate<T>(this IEnumerable<T> enumerable)
        {
            // Every call allocates a new wrapper object, and the argument, null included, goes
            // straight to the constructor.
            return new EncapsulatedEnumerable<T>(enumerable);
        }
    }
}
