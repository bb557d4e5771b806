namespace EvoInterfaceControl
{
    internal class ParametersStabilityLatencyCounter
    {
        private bool m_forceToUnstable;
        private int m_countDownBeforeStability;
        private readonly object m_lock = new object();

        /// <summary>
        /// Indicates if the parameters are considered as unstable, meaning that the processing result is
        /// probably not valid.
        /// </summary>
        public bool IsUnstable => m_forceToUnstable || m_countDownBeforeStability > 0;

        public ParametersStabilityLatencyCounter()
        {
            m_forceToUnstable = true;
        }

        /// <summary>
        /// Notifies that a new image is available.
        /// </summary>
        /// <param name="setToUnstable">Indicates if a change in inner parameters was just detected.</param>
        /// <param name="latencyBeforeStability"> Amount of frames it takes for the image to be properly processed.</param>
        /// <returns>
        /// Returns a boolean that indicates if the latency parameters are not reached.
        /// </returns>
        public bool ImageIsReceived(bool setToUnstable, int latencyBeforeStability)
        {
            lock (m_lock)
            {
                if (setToUnstable)
                {
                    // something changed in inner parameters
                    m_forceToUnstable = true;
                    return true;
                }
                if (m_forceToUnstable)
                {
                    m_forceToUnstable = false;
                    // setup countdown
                    m_countDownBeforeStability = latencyBeforeStability;
                    return m_countDownBeforeStability != 0;
                }
                if (m_countDownBeforeStability > 0)
                {
                    // countdown is flowing
                    m_countDownBeforeStability--;
                    return true;
                }
                // stability is reached, an external parameter might be altered
                return false;
            }
        }

        /// <summary>
        /// Force the unstable property to true.This allow an external process to notify that a parameter is altered
        /// and that the stability can't be reached yet.
        /// </summary>
        public void SetToUnstable()
        {
            lock (m_lock)
            {
                m_forceToUnstable = true;
            }
        }
    }
}
