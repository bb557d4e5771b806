using System;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Allows limiting the execture of an action to a maximum frequency.
    /// </summary>
    public class ActionThrottler
    {

        #region Members

        #region Private

        private TimeSpan m_throttleDelay;
        private DateTime m_lastExecution;

        #endregion

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionThrottler"/> class.
        /// </summary>
        public ActionThrottler(TimeSpan throttleDelay)
        {
            m_throttleDelay = throttleDelay;
            m_lastExecution = DateTime.MinValue;
        }

        /// <summary>
        /// Executes the specified action if the throttle delay has elapsed since the last invocation.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <returns>True if the action has been invoked.</returns>
        public bool Execute(Action action)
        {
            bool execute = false;
            DateTime time = DateTime.UtcNow;

            lock (this)
            {
                if ((time - m_lastExecution) > m_throttleDelay)
                {
                    execute = true;
                    m_lastExecution = time;
                }
            }

            if (execute)
            {
                action();
            }

            return execute;
        }

    }
}
