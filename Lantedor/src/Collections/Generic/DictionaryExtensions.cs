/*
 * Searches a dictionary by testing each key with a predicate instead of by hash lookup. It returns
 * the value of the first matching key or, when asked, insists that at most one key matches; with
 * no match it gives default and false.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Collections.Generic
{
    /// <summary>
    /// General extension methods for IDictionaries
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Provides a fast fail-out method of searching any dictionary by a key predicate.
        /// </summary>
        public static bool TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dic, Func<TKey, bool> predicate, out TValue lookedValue, bool assureSingularity = false)
        {
            if(predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if(dic == null) { throw new ArgumentNullException(nameof(dic)); }

            bool found = false;
            TValue foundValue = default(TValue);
            foreach(TKey key in dic.Keys)
            {
                if(predicate(key))
                {
                    lookedValue = dic[key];
                    if(assureSingularity)
                    {
                        // With assureSingularity the scan continues past the first match, and a
                        // second match throws. For example, keys 1, 2 and 3 with predicate k > 1
                        // throw when the second of 2 and 3 is reached.
                        if(found) { throw new InvalidOperationException("The input sequence contains more than one element."); }
                        found = true;
                        foundValue = lookedValue;
                    }
                    else return true;
                }
            }

            lookedValue = foundValue;
            return found;
        }
    }
}
