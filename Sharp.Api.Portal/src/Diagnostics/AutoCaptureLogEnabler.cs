using Lantedor.LicensePlateManagement.Logger;
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics
{
    /// <summary>
    /// Uses to enable the log when the user press the auto capture button in ViewFinder.
    /// </summary>
    public class AutoCaptureLogEnabler
    {
        #region Fields
        
        private readonly Timer m_startTimer;
        private readonly Timer m_stopTimer;
        private readonly string[] m_loggerNames = new string[] { "Auto Exposure (Verbose)", "Read Strategy (Verbose)" };

        private volatile bool m_autoStarted;
        private DateTime[] m_modifiedStatus;
        private DateTime[] m_originalStatus;
        private readonly object m_lock = new object();
        
        #endregion

        #region Constructors
        
        /// <summary>
        /// Constructor
        /// </summary>
        public AutoCaptureLogEnabler()
        {
            m_startTimer = new Timer((object c) => { lock (m_lock) { StartLogTracing(); } });
            m_stopTimer = new Timer((object c) => { lock (m_lock) { StopLogTracing(); } });
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Start log tracing after posting a timer, this is use by EventHistoryController to avoid using async
        /// which will block the thread since we do not wait for this call to return.
        /// </summary>
        public void StartLogTracingAsync()
        {
            m_startTimer.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Stop log tracing after posting a timer, this is use by EventHistoryController to avoid using async
        /// which will block the thread since we do not wait for this call to return.
        /// </summary>
        public void StopLogTracingAsync()
        {
            m_stopTimer.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Call to stop log tracing if the history is not retrieve correctly
        /// </summary>
        public void StopLogTracingForced()
        {
            lock (m_lock)
            {
                if (!m_autoStarted)
                {
                    return;
                }

                var now = DateTime.UtcNow;

                for (int i = 0; i < m_loggerNames.Length; i++)
                {
                    //if the log level was not changed by us, don't do anything
                    if (m_modifiedStatus[i] != m_originalStatus[i])
                    {
                        //if it is not expired, restore the previous state
                        if (m_originalStatus[i] >= now)
                        {
                            UpdateSource(m_loggerNames[i], m_originalStatus[i] - now);
                        }
                        else //disable the log
                        {
                            UpdateSource(m_loggerNames[i], TimeSpan.MinValue);
                        }
                    }
                }

                m_autoStarted = false;
            }
        }

        /// <summary>
        /// Retrieves the current expiration of the log AutoExposure and ReadStrategy.
        /// </summary>
        private DateTime[] GetCurrentStatus() 
        {
            var result = new DateTime[m_loggerNames.Length];

            Collection<Source> sources = Log.Sources;

            for (int i = 0; i < m_loggerNames.Length; i++)
            {
                var value = DateTime.MinValue;

                foreach (var item in sources)
                {
                    if (item.Name == m_loggerNames[i])
                    {
                        value = item.ExpiresOn;
                        break;
                    }
                }

                result[i] = value;
            }

            return result;
        }

        private void StartLogTracing()
        {
            if (!m_autoStarted)
            {
                m_originalStatus = GetCurrentStatus();
                m_autoStarted = true;
            }

            var now = DateTime.UtcNow;

            //if it is not already enabled, enable it
            for (int i = 0; i < m_loggerNames.Length; i++)
            {
                if (m_originalStatus[i] < now)
                {
                    UpdateSource(m_loggerNames[i], TimeSpan.FromHours(1));
                }
            }

            //wait a little bit for the log to propagate
            System.Threading.Thread.Sleep(300);

            m_modifiedStatus = GetCurrentStatus();
        }

        private void StopLogTracing()
        {
            if (!m_autoStarted)
            {
                return;
            }

            var currentStatus = GetCurrentStatus();
            var now = DateTime.UtcNow;

            for (int i = 0; i < m_loggerNames.Length; i++)
            {
                //only restore when the current state is still the one we set
                if (currentStatus[i] != m_originalStatus[i] && currentStatus[i] == m_modifiedStatus[i])
                {
                    //if it is not expired, restore the previous state
                    if (m_originalStatus[i] >= now)
                    {
                        UpdateSource(m_loggerNames[i], m_originalStatus[i] - now);
                    }
                    else //disable the log
                    {
                        UpdateSource(m_loggerNames[i], TimeSpan.MinValue);
                    }
                }
            }

            m_autoStarted = false;
        }

        private void UpdateSource(string sourceName, TimeSpan activeTimeSpan) 
        {
            Log.UpdateSource(sourceName, activeTimeSpan);
        }

        #endregion
    }
}
