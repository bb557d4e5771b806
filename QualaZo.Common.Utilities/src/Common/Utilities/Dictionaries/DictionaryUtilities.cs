/*
 * Combines dictionaries into a new one that uses the default key comparer; when a key repeats, the
 * value from the later dictionary overwrites the earlier one.
 */
using System.Collections.Generic;

namespace QualaZo.Common.Utilities.Dictionaries
{
    public static class DictionaryUtilities
    {
        public static Dictionary<TKey, TValue> Merge<TKey, TValue>(IEnumerable<Dictionary<TKey, TValue>> dictionaries)
        {
            var result = new Dictionary<TKey, TValue>();

            foreach (var dictionary in dictionaries)
            {
                foreach (var keyValuePair in dictionary)
                {
                    result[keyValuePair.Key] = keyValuePair.Value;
                }
            }

            return result;
        }
    }
}
