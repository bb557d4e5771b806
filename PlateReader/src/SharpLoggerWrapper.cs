/*
 * Adapts the plate reader's static Log to the IPackageLogger interface used by the H264 package.
 * Every logging and registration call is forwarded unchanged. IsSourceActive caches each source's
 * answer in a dictionary guarded by a lock. ForgetActiveSources empties that cache so the next
 * query asks Log again.
 */
using Lantedor.LicensePlateManagement.Logger;
using Sharp.H264.Interfaces;
using System;
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    public class SharpLoggerWrapper : IPackageLogger
    {
        public void ForgetActiveSources()
        {
            lock (m_sourceActives)
            {
                m_sourceActives.Clear();
            }
        }

        /// <summary>
        /// The first query for a source asks Log and stores the answer. Later queries return the
        /// cached value, even if Log's state has changed, until ForgetActiveSources runs. A null
        /// source makes the dictionary throw.
        /// </summary>
        public bool IsSourceActive(string source)
        {
            bool result;
            lock (m_sourceActives)
            {
                if (!m_sourceActives.TryGetValue(source, out result))
                {
                    result = Log.IsSourceActive(source);

                    // Note it down so we don't need to do this query next time.
                    m_sourceActives.Add(source, result);
                }
            }

            return result;
        }

        public void LogDebug(string source, string message, Exception exception)
        {
            Log.LogDebug(source, message, exception);
        }

        public void LogError(string source, string message, Exception exception)
        {
            Log.LogError(source, message, exception);
        }

        public void LogInformation(string source, string message)
        {
            Log.LogInformation(source, message);
        }

        public void LogPerformance(string source, string message)
        {
            Log.LogPerformance(source, message);
        }

        public void LogWarning(string source, string message, Exception exception)
        {
            Log.LogWarning(source, message, exception);
        }

        /// <summary>
        /// Registering does not touch the cache, so a source already cached keeps its old answer.
        /// </summary>
        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            Log.RegisterSourceIfNecessary(sourceName, isActive);
        }

        /// <summary>
        /// Also serves as the lock object for both cache methods.
        /// </summary>
        private readonly Dictionary<string, bool> m_sourceActives = new Dictionary<string, bool>();
    }
}
