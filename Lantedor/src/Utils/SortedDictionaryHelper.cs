/*
 * Merges pairs from any sequence into a SortedDictionary without overwriting anything. Keys
 * already present keep their value, and new keys are added in sorted position.
 */
using System.Collections.Generic;

namespace Lantedor.Utils
{
    /// <summary>
    /// Helper class that deals with System.Collections.Generic.SortedDictionary (collection of elements sorted to the key)
    /// </summary>
    public static class SortedDictionaryHelper
    {
        /// <summary>
        /// Safely copies elements into the current collection.  
        /// </summary>
        /// <param name="source">The collection in which elements will be copied.</param>
        /// <param name="from">The collection from which elements will be copied.</param>
        public static void SafeCopyFrom<TKey, TValue>(this SortedDictionary<TKey, TValue> source, IEnumerable<KeyValuePair<TKey, TValue>> from)
        {
            foreach (KeyValuePair<TKey, TValue> pair in from)
            {
                // Checking first avoids the ArgumentException that Add throws on a duplicate key.
                // When the incoming sequence repeats a key, its first value wins.
                if (!source.ContainsKey(pair.Key))
                {
                    source.Add(pair.Key, pair.Value);
                }
            }
        }
    }
}
