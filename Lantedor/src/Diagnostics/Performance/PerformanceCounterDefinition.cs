using System;
using System.Diagnostics;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// PerformanceCounter custom definition to generalize the capability to have multiple 
    /// counter types in one category.
    /// This is necessary since our first implementation uses one category for multiple counter.
    /// </summary>
    public class PerformanceCounterDefinition
    {
        /// <summary>
        /// Perf counter category name
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Perf counter name
        /// </summary>
        public string CounterName { get; set; }

        /// <summary>
        /// Perf counter type
        /// </summary>
        public PerformanceCounterType CounterType { get; set; }

        /// <summary>
        /// Counter help text
        /// </summary>
        public string HelpString { get; set; }

        /// <summary>
        /// Counter base name
        /// </summary>
        public string BaseCounterName { get; set; }

        /// <summary>
        /// Counter base help text
        /// </summary>
        public string BaseHelpString { get; set; }

        /// <summary>
        /// Open a performance counter with a specific base counter type and instance name if relevant.
        /// Categories and counters must be predefined. We are not responsible for creating categories and counters.
        /// </summary>
        /// <typeparam name="T">Any type of PerfCounter base</typeparam>
        /// <returns>Return perf counter or null if the counter opening failed. In such case, use Trace to know the problem.</returns>
        public T Open<T>() where T : PerformanceCounterWrapper
        {
            return Open<T>(string.Empty);
        }

        /// <summary>
        /// Open a performance counter with a specific instance name if needed and optionally reset.
        /// Categories and counters must be predefined. We are not responsible for creating categories and counters.
        /// </summary>
        /// <typeparam name="T">Any type of PerfCounter base.</typeparam>
        /// <param name="reset">True to reset the counter to 0. False to keep the previously calculated value if any.</param>
        /// <returns>Return perf counter or null if the counter opening failed. In such case, use Trace to know the problem.</returns>
        public T Open<T>(bool reset) where T : PerformanceCounterWrapper
        {
            return Open<T>(string.Empty, reset);
        }

        /// <summary>
        /// Open a performance counter with a specific base counter type and instance name if relevant.
        /// Categories and counters must be predefined. We are not responsible for creating categories and counters.
        /// If not a single instance category, you MUST open with an instance name.
        /// </summary>
        /// <typeparam name="T">Any type of PerfCounter base</typeparam>
        /// <param name="instanceName">Instance name to open the counter with (mandatory if multiple instance category)</param>
        /// <returns>Return perf counter or null if the counter opening failed. In such case, use Trace to know the problem.</returns>
        public T Open<T>(string instanceName) where T : PerformanceCounterWrapper
        {
            return Open<T>(instanceName, true);
        }

        /// <summary>
        /// Open a performance counter with a specific instance name if needed and optionally reset.
        /// Categories and counters must be predefined. We are not responsible for creating categories and counters.
        /// If not a single instance category, you MUST open with an instance name, too.
        /// </summary>
        /// <typeparam name="T">Any type of PerfCounter base</typeparam>
        /// <param name="instanceName">Instance name to open the counter with (mandatory if multiple instance category)</param>
        /// <param name="reset">True to reset the counter to 0. False to keep the previously calculated value if any</param>
        /// <returns>Return perf counter or null if the counter opening failed. In such case, use Trace to know the problem.</returns>
        public T Open<T>(string instanceName, bool reset) where T : PerformanceCounterWrapper
        {
            // https://msdn.microsoft.com/en-us/library/zk1bc1wc(v=vs.110).aspx
            if (instanceName.Length > 127)
            {
                instanceName = instanceName.Substring(0, 127);
            }

            object[] args = new object[]
            {
                this,               // The perf counter definition
                instanceName,       // The unique instance name of this process (or other string instance we want to create actually)
                true
            };

            T res = null;

            try
            {
                res = Activator.CreateInstance(typeof(T), args) as T;
            }
            catch
            {
                // ignored
            }

            if (res != null)
            {
                res.OpenCounter(reset);
            }

            return res;
        }
    }

}
