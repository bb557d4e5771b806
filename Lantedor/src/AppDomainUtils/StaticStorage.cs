/*
 * Keeps a process-wide dictionary of named objects. Every read and write locks on the dictionary
 * itself, so calls from several threads don't interleave.
 */
using System.Collections.Generic;

namespace Lantedor.AppDomainUtils
{
    public static class StaticStorage
    {
        private static readonly Dictionary<string, object> StaticValues; 

        static StaticStorage()
        {
            StaticValues = new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with null, so ContainsKey is
        /// needed to tell them apart.
        /// </summary>
        public static object GetValue(string key)
        {
            lock (StaticValues)
            {
                if (StaticValues.ContainsKey(key))
                    return StaticValues[key];
            }
            return null;
        }


        /// <summary>
        /// Adds the key, or overwrites its value if the key exists.
        /// </summary>
        public static void SetValue(string key, object value)
        {
            lock (StaticValues)
            {
                StaticValues[key] = value;
            }
        }

        public static bool ContainsKey(string key)
        {
            lock (StaticValues)
            {
                return StaticValues.ContainsKey(key);
            }
        }
    }
}
