/*
 * Converts loosely typed values to enums without throwing on unknown numbers, and finds the
 * highest-valued member of an enum. Once per enum type, SafeCast builds a set of that type's
 * defined values as uint and keeps it in a shared static dictionary. Later calls for the same type
 * only check membership in that set before converting.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Utils
{
    /// <summary>
    /// Helper class that handles various enumeration conversions and checks
    /// </summary>
    public class EnumHelper
    {
        #region Static readonly members

        /// <summary>
        /// Cache of defined values per enum type, filled lazily by SafeCast and never cleared.
        /// </summary>
        static readonly Dictionary<Type, HashSet<uint>> s_enumTypes = new Dictionary<Type, HashSet<uint>>();

        #endregion
        
        /// <summary>
        ///     Exception free method cast to enum
        /// </summary>
        /// <typeparam name="T">Destination Enum Type</typeparam>
        /// <param name="value">Value to cast</param>
        /// <returns>If value is a enum type T, the value as T. Else default(T)</returns>
        public static T SafeCast<T>(object value)
        {
            return SafeCast<T>(value, default(T));
        }

        /// <summary>
        ///     Exception free method cast to enum
        /// </summary>
        /// <typeparam name="T">Destination Enum Type</typeparam>
        /// <param name="value">Value to cast</param>
        /// <param name="defaultValue">Specified default value when SafeCast will failed</param>
        /// <returns>If value is a enum type T, the value as T. Else defaultValue</returns>
        public static T SafeCast<T>(object value, T defaultValue)
        {
            // Work is only needed for enums
            Type type = typeof(T);
            // For a non-enum T nothing is converted, and the default value is returned for any
            // input.
            if (type.IsEnum)
            {
                // Get Entries from enums. Cache it to avoid expensive call GetValues
                HashSet<uint> keyValues;
                if (!s_enumTypes.TryGetValue(type, out keyValues))
                {
                    T[] entries = (T[]) Enum.GetValues(typeof(T));
                    keyValues = new HashSet<uint>();
                    foreach (T item in entries)
                    {
                        // Convert.ToInt64 takes the member's underlying number, kept as its low 32
                        // bits, so for enum { A = 1, B = 2 } the set is {1, 2}.
                        keyValues.Add(unchecked((uint)Convert.ToInt64(item)));
                    }
                    s_enumTypes.Add(type, keyValues);
                }
                
                // exception free, check Enum type
                if ((value != null) && Utilities.IsInteger(value.GetType()))
                {
                    long longValue = Convert.ToInt64(value);
                    bool inRange = longValue >= int.MinValue && longValue <= uint.MaxValue;
                    uint uintValue = inRange ? unchecked((uint)longValue) : 0u;
                    // Only defined values pass. With the set {1, 2}, input 2 returns B while 3
                    // returns defaultValue, and undefined combinations of flag bits are rejected
                    // the same way.
                    if (inRange && keyValues.Contains(uintValue))
                        return (T) Enum.ToObject(typeof(T), longValue);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Get the last entry in an enumeration, it doesn't assume the last item is the Max value but simply does a check for each enum entry
        /// </summary>
        /// <typeparam name="T">The enumeration type which last item needs to be retrieved</typeparam>
        /// <returns>A value that corresponds to the last entry of the enumeration type</returns>
        public static T GetLastEnumEntry<T>()
        {
            // Starting at int.MinValue means any member beats the initial value. An enum with no
            // members returns default(T).
            int max = int.MinValue;
            T lastEntry = default(T);
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                // Unboxing to int requires the enum's underlying type to be int; any other
                // underlying type throws InvalidCastException here.
                int intItem = (int)(object)item;
                // The strict comparison keeps the first member found among equal values. For { A =
                // 0, B = 5, C = 3 } the result is B.
                if (max < intItem)
                {
                    max = intItem;
                    lastEntry = item;
                }
            }
            return lastEntry;
        }
    }
}
