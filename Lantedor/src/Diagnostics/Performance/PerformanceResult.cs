using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// Recipients used by the <seealso cref="PerformanceResult"/>
    /// </summary>
    public static class PerformanceResultRecipient
    {
        private static readonly Dictionary<string, PerformanceResultGroup> Groups = new Dictionary<string, PerformanceResultGroup>();
        
        private class PerformanceResultGroup
        {
            public bool TryGet(string resultName, out PerformanceResult result)
            {
                resultName = resultName ?? string.Empty;
                lock (m_results)
                {
                    return m_results.TryGetValue(resultName, out result);
                }
            }

            internal PerformanceResult Get(string resultName)
            {
                resultName = resultName ?? string.Empty;
                lock (m_results)
                {
                    if (!m_results.TryGetValue(resultName, out PerformanceResult result))
                    {
                        result = new PerformanceResult(resultName);
                        m_results[resultName] = result;
                    }

                    return result;
                }
            }

            private readonly Dictionary<string, PerformanceResult> m_results = new Dictionary<string, PerformanceResult>();
        }

        /// <summary>
        /// Clear a group.
        /// </summary>
        /// <param name="groupName">Group to clear.</param>
        public static void Clear(string groupName)
        {
			groupName = groupName ?? string.Empty;
	        lock (Groups)
	        {
		        Groups.Remove(groupName);
	        }
        }

        /// <summary>
        /// Get a PerformanceResult received from the <see cref="PerformanceWatchScope"/>.
        /// </summary>
        /// <param name="groupName">Group name in which to put the result</param>
        /// <param name="resultName">Result name, must be unique in the Group.</param>
        /// <returns>The corresponding <see cref="PerformanceResult"/>.</returns>
        public static PerformanceResult Get(string groupName, string resultName)
        {
            groupName = groupName ?? string.Empty;
            PerformanceResultGroup group;
            lock (Groups)
            {
                if (!Groups.TryGetValue(groupName, out group))
                {
                    group = new PerformanceResultGroup();
                    Groups[groupName] = group;
                }
            }

            return group.Get(resultName);
        }

        /// <summary>
        /// Try to get a performance result received from the <see cref="PerformanceWatchScope"/>.
        /// </summary>
        /// <param name="groupName">Group name in which to put the result.</param>
        /// <param name="resultName">Result name, must be unique in the group.</param>
        /// <param name="result"><see cref="PerformanceResult" /> if it is found, null otherwise.</param>
        /// <returns>True if the result exists, False otherwise.</returns>
        public static bool TryGet(string groupName, string resultName, out PerformanceResult result)
        {
            groupName = groupName ?? string.Empty;
            PerformanceResultGroup group;
            bool found;
            lock (Groups)
            {
                found = Groups.TryGetValue(groupName, out group);
            }
            if (found)
            {
                return group.TryGet(resultName, out result);
            }
            result = null;
            return false;
        }
    }

    /// <summary>
    /// Encapsulate the result of performance measurement operations
    /// </summary>
    [DataContract]
    public class PerformanceResult
    {
        /// <summary>
        /// Process total execution time.
        /// </summary>
        [DataMember]
        public TimeSpan ElapsedTime { get; internal set; }

        /// <summary>
        /// Process name
        /// </summary>
        [DataMember]
        public string Name { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="name"></param>
        public PerformanceResult(string name)
        {
            Name = name;
        }
    }
}
