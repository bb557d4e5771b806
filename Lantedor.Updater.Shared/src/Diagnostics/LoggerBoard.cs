using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Updater.Shared.Diagnostics
{
    public sealed class LoggerBoard<TInstanceType> where TInstanceType : IEquatable<TInstanceType>
    {
        private const string OnceIndicator = "";
        private readonly Dictionary<LoggerTopic, List<TInstanceType>> m_topics;
        private readonly object m_topicsSyncRoot = new object();

        /// <summary>
        /// Initializes an instance of LoggerBoard.
        /// </summary>
        public LoggerBoard()
        {
            m_topics = new Dictionary<LoggerTopic, List<TInstanceType>>();
        }

        /// <summary>
        /// Erases a Topic for the specified instance.
        /// </summary>
        /// <param name="topic">Topic to erase.</param>
        /// <param name="instance">Instance to erase the topic.</param>
        public void EraseTopicFor(LoggerTopic topic, TInstanceType instance)
        {
            lock (m_topicsSyncRoot)
            {
                if (!HasInstance(topic, instance))
                {
                    return;
                }
                var topicsPerInstance = m_topics[topic];
                if (topicsPerInstance.Contains(instance))
                {
                    topicsPerInstance.Remove(instance);
                }
            }
        }

        /// <summary>
        /// Logs a debug msg once per topic per instance.
        /// </summary>
        /// <param name="sourceType">Source initiating the log.</param>
        /// <param name="topic">Topic of the log.</param>
        /// <param name="instance">Instance in which the log should be printed once.</param>
        /// <param name="msg">Message to be logged.</param>
        public void LogDebugOnce(TraceSourceType sourceType, LoggerTopic topic, TInstanceType instance, string msg)
        {
            if (HasInstance(topic, instance))
            {
                return;
            }

            Logger.Instance.WriteDebug(sourceType, msg ?? OnceIndicator);
        }

        /// <summary>
        /// Logs a warning once per topic per instance.
        /// </summary>
        /// <param name="sourceType">Source that will initiate the log.</param>
        /// <param name="topic">Topic of the log</param>
        /// <param name="instance">Instance where the log should be printed once.</param>
        /// <param name="msg">Message to be logged.</param>
        public void LogWarningOnce(TraceSourceType sourceType, LoggerTopic topic, TInstanceType instance, string msg)
        {
            if (HasInstance(topic, instance))
            {
                return;
            }

            Logger.Instance.WriteWarning(sourceType, msg ?? OnceIndicator);
        }

        /// <summary>
        /// Set a topic for a specified instance.
        /// </summary>
        /// <param name="topic">Topic to handle.</param>
        /// <param name="instance">Instance to handle the topic.</param>
        public void WriteTopicFor(LoggerTopic topic, TInstanceType instance)
        {
            lock (m_topicsSyncRoot)
            {
                if (HasInstance(topic, instance))
                {
                    return;
                }

                if (!m_topics.ContainsKey(topic))
                {
                    m_topics.Add(topic, new List<TInstanceType>());
                }

                var topicsPerInstance = m_topics[topic];
                topicsPerInstance.Add(instance);
            }
        }

        /// <summary>
        /// Verify if the specified topic contains the specified instance.
        /// </summary>
        /// <param name="topic">Topic containing topics per instances.</param>
        /// <param name="instance">Instance to search.</param>
        private bool HasInstance(LoggerTopic topic, TInstanceType instance)
        {
            var result = false;
            lock (m_topicsSyncRoot)
            {
                if (m_topics.ContainsKey(topic))
                {
                    var topicsPerInstance = m_topics[topic];
                    result = topicsPerInstance.Any(i => i.Equals(instance));
                }
            }

            return result;
        }
    }
}
