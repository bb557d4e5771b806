/*
 * Routes log calls to registered log stores. GetLog hands out one cached LogSource per source
 * name; each LogSource forwards its calls to a private Produce method, which walks every
 * registered store, skips stores whose ILogConfig level does not include the event's level, and
 * passes the store its own timestamp, the caller details and the additional info flattened to
 * strings. Stores must be registered through RegisterLogStore before events reach them; events
 * produced while no store is registered are dropped.
 */
namespace QualaZo.Tools.Cuistot.Common.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using Enumerations;
    using Newtonsoft.Json;

    public class LoggerManager : ILogger
    {
        /// <summary>
        /// Each store is paired with its own config, so stores filter levels and stamp times
        /// independently.
        /// </summary>
        private readonly Dictionary<ILogStore, ILogConfig> m_listeners = new Dictionary<ILogStore, ILogConfig>();

        /// <summary>
        /// Loggers keyed by the upper-cased source name.
        /// </summary>
        private readonly Dictionary<string, ILog> m_loggers = new Dictionary<string, ILog>();

        public void DeregisterStore(ILogStore listener)
        {
            // Removing a store that was never registered does nothing; Dictionary.Remove just
            // returns false.
            this.m_listeners.Remove(listener);
        }

        public ILog GetLog(string source)
        {
            // A null or empty source throws before any lookup; whitespace-only names are accepted.
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException(nameof(source), "Source must not be null or empty.");
            }

            // Keys ignore case: "Api" and "API" share one logger, which keeps the casing of
            // whichever name was requested first.
            string key = source.ToUpperInvariant();

            if (m_loggers.ContainsKey(key))
            {
                return m_loggers[key];
            }
            else
            {
                // The new LogSource holds this manager, so it also sees stores registered later.
                var newLogger = new LogSource(this, source);
                this.m_loggers.Add(key, newLogger);
                return newLogger;
            }
        }

        public void RegisterLogStore(ILogStore logStore, ILogConfig config)
        {
            // Registering the same store twice throws ArgumentException from Dictionary.Add; a
            // null store throws ArgumentNullException.
            m_listeners.Add(logStore, config);
        }

        private static bool CanProduceEvent(ILogConfig config, LogLevel minimumLogLevel)
        {
            // Lower LogLevel values are more severe: with a config of Warning (2), Critical (0),
            // Error (1) and Warning pass, while Informational (3), Performance (4) and Verbose (5)
            // are skipped.
            return (int)minimumLogLevel <= (int)config.GetLogLevel();
        }

        /// <summary>
        ///     Retrieve a serializable additional info dictionary, where all values are casted into one of the supported types.
        /// </summary>
        /// <remarks>
        ///     Null values will be converted to an empty string. Non-supported types will be serialized as a JSON string.
        /// </remarks>
        /// <param name="additionalInfo">The serializable additional info dictionary.</param>
        /// <returns>The serialized additional info dictionary.</returns>
        private static IDictionary<string, string> SerializeAdditionalInfo(IDictionary<string, object> additionalInfo)
        {
            if (additionalInfo == null)
            {
                // A null dictionary becomes an empty one, so stores never receive null.
                return new Dictionary<string, string>(0);
            }

            var serializedInfo = new Dictionary<string, string>();

            foreach (KeyValuePair<string, object> info in additionalInfo)
            {
                string valueString;

                switch (info.Value)
                {
                    // JsonConvert serializes a null value as the text null.
                    case null:
                        valueString = JsonConvert.SerializeObject(info.Value);
                        break;
                    // Strings pass through as they are, without JSON quoting.
                    case string stringValue:
                        valueString = stringValue;
                        break;
                    case int intValue:
                        valueString = intValue.ToString();
                        break;
                    case long lngValue:
                        valueString = lngValue.ToString();
                        break;
                    case double dblValue:
                        // The "G" format follows the current culture, so 1.5 may be written as
                        // "1,5" on some machines.
                        valueString = dblValue.ToString("G");
                        break;
                    case Version versionValue:
                        valueString = versionValue.ToString();
                        break;
                    // Any other type, such as a bool or an array, is stored as its JSON text, for
                    // example true or [1,2].
                    default:
                        valueString = JsonConvert.SerializeObject(info.Value);
                        break;
                }

                // Keys come from the source dictionary, so they are already unique and Add does
                // not collide.
                serializedInfo.Add(info.Key, valueString);
            }

            return serializedInfo;
        }

        private void ProduceCritical(string source, string criticalMessage, Exception exception,
            IDictionary<string, object> additionalInfo,
            string method, int line, string sourceFile)
        {
            // Each store gets its own timestamp from its config and a freshly flattened copy of
            // the additional info.
            foreach (var listenerPair in this.m_listeners)
            {
                var config = listenerPair.Value;

                // Critical events reach every store with a defined log level, since 0 is the
                // lowest value.
                if (!CanProduceEvent(config, LogLevel.Critical))
                {
                    continue;
                }

                // Unlike Information, Warning and Trace, Critical and Error also pass the
                // exception object through to the store.
                listenerPair.Key.CriticalProduced(config.GetTimeOfEvent(), method, line, sourceFile, source, criticalMessage, SerializeAdditionalInfo(additionalInfo), exception);
            }
        }

        private void ProduceError(string source, string errorMessage, Exception exception,
            IDictionary<string, object> additionalInfo,
            string method, int line, string sourceFile)
        {
            foreach (var listenerPair in this.m_listeners)
            {
                var config = listenerPair.Value;

                // With defined levels, errors are skipped only by stores configured at Critical.
                if (!CanProduceEvent(config, LogLevel.Error))
                {
                    continue;
                }

                listenerPair.Key.ErrorProduced(config.GetTimeOfEvent(), method, line, sourceFile, source, errorMessage, SerializeAdditionalInfo(additionalInfo), exception);
            }
        }

        private void ProduceInformation(string source, string informativeMessage, IDictionary<string, object> additionalInfo,
            string method, int line, string sourceFile)
        {
            foreach (var listenerPair in this.m_listeners)
            {
                var config = listenerPair.Value;

                // Informational events are skipped by stores set to Critical, Error or Warning.
                if (!CanProduceEvent(config, LogLevel.Informational))
                {
                    continue;
                }

                listenerPair.Key.InformationProduced(config.GetTimeOfEvent(), method, line, sourceFile, source, informativeMessage, SerializeAdditionalInfo(additionalInfo));
            }
        }

        private void ProducePerformance(string source, string performanceMessage, DateTimeOffset startedAt,
            TimeSpan elapsedTime, IDictionary<string, object> additionalInfo, string method, int line, string sourceFile)
        {
            foreach (var listenerPair in this.m_listeners)
            {
                var config = listenerPair.Value;

                // Performance sits above Informational, so a store set to Informational receives
                // no performance events.
                if (!CanProduceEvent(config, LogLevel.Performance))
                {
                    continue;
                }

                // Elapsed time is sent as a double of milliseconds: a TimeSpan of 1.5 seconds
                // becomes 1500.
                listenerPair.Key.PerformanceProduced(config.GetTimeOfEvent(), method, line, sourceFile, source, performanceMessage, SerializeAdditionalInfo(additionalInfo), startedAt, elapsedTime.TotalMilliseconds);
            }
        }

        private void ProduceTrace(string source, string traceMessage, IDictionary<string, object> additionalInfo,
            string method, int line, string sourceFile)
        {
            foreach (var listenerPair in this.m_listeners)
            {
                var config = listenerPair.Value;

                // Trace events use the Verbose level and reach only stores configured at Verbose.
                if (!CanProduceEvent(config, LogLevel.Verbose))
                {
                    continue;
                }

                listenerPair.Key.TraceProduced(config.GetTimeOfEvent(), method, line, sourceFile, source, traceMessage, SerializeAdditionalInfo(additionalInfo));
            }
        }

        private void ProduceWarning(string source, string warningMessage, IDictionary<string, object> additionalInfo,
            string method, int line, string sourceFile)
        {
            foreach (var listenerPair in this.m_listeners)
            {
                var config = listenerPair.Value;

                // Warning events reach stores at Warning or any more verbose level.
                if (!CanProduceEvent(config, LogLevel.Warning))
                {
                    continue;
                }

                listenerPair.Key.WarningProduced(config.GetTimeOfEvent(), method, line, sourceFile, source, warningMessage, SerializeAdditionalInfo(additionalInfo));
            }
        }

        /// <summary>
        /// Lightweight ILog bound to one source name; it holds no state besides the manager and the
        /// name, and every call delegates to the manager.
        /// </summary>
        private sealed class LogSource : ILog
        {
            private readonly LoggerManager m_manager;

            private readonly string m_source;

            public LogSource(LoggerManager manager, string source)
            {
                this.m_manager = manager;
                this.m_source = source;
            }

            /// <summary>
            /// The caller-info parameters are filled by the compiler at the call site and forwarded
            /// unchanged, so entries point at the code that logged, not at this class.
            /// </summary>
            public void Critical(
                string criticalMessage,
                Exception exception = null,
                IDictionary<string, object> additionalInfo = null,
                [CallerMemberName] string method = null,
                [CallerLineNumber] int line = 0,
                [CallerFilePath] string sourceFile = null)
            {
                this.m_manager.ProduceCritical(this.m_source, criticalMessage, exception, additionalInfo,
                    method, line, sourceFile);
            }

            public void Error(
                string errorMessage,
                Exception exception = null,
                IDictionary<string, object> additionalInfo = null,
                [CallerMemberName] string method = null,
                [CallerLineNumber] int line = 0,
                [CallerFilePath] string sourceFile = null)
            {
                this.m_manager.ProduceError(this.m_source, errorMessage, exception, additionalInfo,
                    method, line, sourceFile);
            }

            public void Information(
                string informativeMessage,
                IDictionary<string, object> additionalInfo = null,
                [CallerMemberName] string method = null,
                [CallerLineNumber] int line = 0,
                [CallerFilePath] string sourceFile = null)
            {
                this.m_manager.ProduceInformation(this.m_source, informativeMessage, additionalInfo,
                    method, line, sourceFile);
            }

            public void Performance(
                string performanceMessage,
                DateTimeOffset startedAt,
                TimeSpan elapsedTime,
                IDictionary<string, object> additionalInfo = null,
                [CallerMemberName] string method = null,
                [CallerLineNumber] int line = 0,
                [CallerFilePath] string sourceFile = null)
            {
                // The TimeSpan is passed through here and converted to milliseconds in
                // ProducePerformance.
                this.m_manager.ProducePerformance(this.m_source, performanceMessage, startedAt, elapsedTime,
                    additionalInfo, method, line, sourceFile);
            }

            public void Trace(
                string traceMessage,
                IDictionary<string, object> additionalInfo = null,
                [CallerMemberName] string method = null,
                [CallerLineNumber] int line = 0,
                [CallerFilePath] string sourceFile = null)
            {
                this.m_manager.ProduceTrace(this.m_source, traceMessage, additionalInfo,
                    method, line, sourceFile);
            }

            public void Warning(
                string warningMessage,
                IDictionary<string, object> additionalInfo = null,
                [CallerMemberName] string method = null,
                [CallerLineNumber] int line = 0,
                [CallerFilePath] string sourceFile = null)
            {
                // Each wrapper only adds its source name; the level filtering happens in the
                // manager.
                this.m_manager.ProduceWarning(this.m_source, warningMessage, additionalInfo,
                    method, line, sourceFile);
            }
        }
    }
}
