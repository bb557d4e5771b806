using System;
using System.Diagnostics;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// PerformanceCounter wrapper used for creating a performance counter result.
    /// </summary>
    /// <remarks>
    /// This class is never meant to be used by itself and should be derived for keeping the PerformanceCounterDefinition 
    /// hidden inside of this class.
    /// </remarks>
    public abstract class PerformanceCounterWrapper : IDisposable
    {
        private const string MachineName = ".";

        private PerformanceCounter m_counter;

        private bool m_isOpened;

        private readonly PerformanceCounterDefinition m_performanceCounterDefinition;
        private readonly string m_instanceName;
        private readonly bool m_isTopLevelCounter;

        /// <summary>
        /// Enable or disable perf counters to free memory for "test" counters
        /// </summary>
        public static bool IsEnabled { get; set; }

        /// <summary>
        /// Gets instance name that is used to open this performance counter.
        /// </summary>
        public string InstanceName => m_instanceName;

        /// <summary>
        /// Gets or sets the raw value of this counter.
        /// </summary>
        public long RawValue
        {
            get { return m_isOpened ? m_counter.RawValue : long.MinValue; }
            set
            {
                if (m_isOpened)
                {
                    m_counter.RawValue = value;
                }
            }
        }
        
        /// <summary>
        /// Gets whether this counter is open.
        /// </summary>
        public bool IsOpened => m_isOpened;

        static PerformanceCounterWrapper()
        {
            IsEnabled = true;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected PerformanceCounterWrapper(PerformanceCounterDefinition performanceCounter, string instanceName, bool topLevel)
        {
            m_performanceCounterDefinition = performanceCounter;
            m_instanceName = instanceName;
            m_isTopLevelCounter = topLevel;
        }

        /// <summary>
        /// Closes this counter.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Reset this instance of performance counter to value zero
        /// </summary>
        public virtual void Reset()
        {
            if (m_isOpened)
            {
                RawValue = 0;
            }
        }

        /// <summary>
        /// Close this counter (Remove process name instance if required).
        /// </summary>
        public void Close()
        {
            if (m_counter != null)
            {
                if (!string.IsNullOrEmpty(m_instanceName))
                {
                    try
                    {
                        m_counter.RemoveInstance();
                    }
                    catch
                    {
                        // Not critical
                    }
                }
                m_counter.Close();
                m_counter = null;
            }
            m_isOpened = false;
        }
        
        /// <summary>
        /// Decrement the perf counter
        /// </summary>
        /// <returns>The decremented value or 0 if counter is not opened.</returns>
        public long Decrement()
        {
            return !m_isOpened ? 0 : m_counter.Decrement();
        }

        /// <summary>
        /// Increment the performance counter
        /// </summary>
        /// <returns>The incremented value or 0 if the counter is not opened.</returns>
        public virtual long Increment()
        {
            return !m_isOpened ? 0 : m_counter.Increment();
        }

        /// <summary>
        /// Increment the performance counter.
        /// </summary>
        /// <param name="value">The value to add to the performance counter raw value.</param>
        /// <returns>The incremented value or 0 if the counter is not opened.</returns>
        public virtual long IncrementBy(long value)
        {
            return !m_isOpened ? 0 : m_counter.IncrementBy(value);
        }

        /// <summary>
        /// Create the instance of the perf counter and reset it to 0.
        /// </summary>
        public virtual void OpenCounter()
        {
            OpenCounter(true);
        }


        /// <summary>
        /// Open this performance counter and optionally reset it to value 0.
        /// </summary>
        /// <param name="reset">If true, resets the counter to value 0; if not, keep the previously calculated value if any.</param>
        public virtual void OpenCounter(bool reset)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                string categoryName = m_performanceCounterDefinition.CategoryName;
                string counterName = m_isTopLevelCounter ? m_performanceCounterDefinition.CounterName : m_performanceCounterDefinition.BaseCounterName;
                string machineName = MachineName;
                string instanceName = m_instanceName;

                m_counter = new PerformanceCounter
                {
                    CategoryName = categoryName,
                    CounterName = counterName,
                    MachineName = machineName,
                    InstanceName = instanceName,
                    ReadOnly = false
                };

                // Force open (some flags depend on lazy open)
                long rValue = m_counter.RawValue;

                if (reset)
                {
                    m_counter.RawValue = 0;
                }

                m_isOpened = true;
            }
            catch
            {
                Close();
                m_counter = null;
            }
        }
    }
}
