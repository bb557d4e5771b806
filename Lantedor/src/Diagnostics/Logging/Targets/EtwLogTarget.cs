/*
 * Forwards every received log entry to a Windows event tracing provider named by ProviderName.
 * OnInitialize reads optional settings and creates the provider. When AutoRegisterEventLog is on,
 * it also registers an event log for the provider and caps its size. After that, OnLogReceived
 * hands each entry straight to the provider.
 */
using System;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Etw;
using Lantedor.Threading;
using Lantedor.Diagnostics.Logging.Targets.Core;

namespace Lantedor.Diagnostics.Logging.Targets
{
    public class EtwLogTarget : LogTarget
    {
        /// <summary>
        /// Milliseconds to wait for the registration mutex before registration is skipped.
        /// </summary>
        private const int MutexTimeout = 1000;
        private LogEntryEventProvider m_eventProvider;

        public string ProviderName { get; set; }
        public bool AutoRegisterEventLog { get; set; }

        public int EventLogMaxSizeInMegabyte { get; set; }

        public EtwLogTarget()
        {
            // These defaults stay in force when a setting is missing or does not parse: no
            // registration and a 100 MB log cap.
            AutoRegisterEventLog = false;
            EventLogMaxSizeInMegabyte = 100;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Each setting overrides its property only when it is present and, for typed values,
            // parsable. For example, autoRegisterEventLog set to "yes" fails bool.TryParse and
            // leaves the value false.
            if (Settings.Exists("providerName"))
            {
                ProviderName = Settings["providerName"];
            }

            bool autoRegisterEventLog;
            if (Settings.Exists("autoRegisterEventLog") && bool.TryParse(Settings["autoRegisterEventLog"], out autoRegisterEventLog))
            {
                AutoRegisterEventLog = autoRegisterEventLog;
            }

            int eventLogMaxSizeInMegabyte;
            if (Settings.Exists("eventLogMaxSizeInMegabyte") &&
                int.TryParse(Settings["eventLogMaxSizeInMegabyte"], out eventLogMaxSizeInMegabyte))
            {
                EventLogMaxSizeInMegabyte = eventLogMaxSizeInMegabyte;
            }

            // The provider is created after the settings are applied, so it uses the configured
            // name.
            m_eventProvider = new LogEntryEventProvider(ProviderName);

            if (AutoRegisterEventLog)
            {
                RegisterEventLog();
            }
        }

        private void RegisterEventLog()
        {
            // We could get an access denied exception if this target is not run as administrator. 
            // In this case we don't want to crash. It would be very annoying.
            try
            {
                // A first check avoids taking the mutex when the log already exists. Under the
                // global named mutex the check is repeated, so concurrent threads or processes
                // register the log and set its size only once. If the mutex is not taken within
                // MutexTimeout, nothing is registered.
                if (!LogEntryEventProvider.IsEventLogRegistered(ProviderName))
                {
                    using (var mutex = SafeMutex.CreateGlobalNamedMutex($"EtwLogTarget/{ProviderName}/Mutex"))
                    {
                        using (var mutexSession = mutex.TakeMutex(MutexTimeout))
                        {
                            if (mutexSession.MutexTaken)
                            {
                                //check again, here is a case that another thread might register it if previous check is in predicated. 
                                if (!LogEntryEventProvider.IsEventLogRegistered(ProviderName))
                                {
                                    LogEntryEventProvider.RegisterEventLog(ProviderName, false);
                                    LogEntryEventProvider.SetMaxSize(ProviderName, EventLogMaxSizeInMegabyte, false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore    
            }
        }

        /// <inheritdoc />
        protected override void OnLogReceived(LogEntry logEntry)
        {
            m_eventProvider.Trace(logEntry);
        }
        
        protected override void OnDispose()
        {
            // The provider is created only in OnInitialize, so it may still be null here.
            if (m_eventProvider != null)
                m_eventProvider.Dispose();

            base.OnDispose();
        }
    }
}
