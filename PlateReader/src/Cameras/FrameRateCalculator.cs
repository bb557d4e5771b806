using System;
using System.Diagnostics;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using QualaZo.Common.Utilities.Time;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// This class updates the FrameRate of the video.
    /// </summary>
    public class FrameRateCalculator
    {
        #region Constants
        /// <summary>
        /// Number of frame to compute the FPS
        /// </summary>
        private const int NumFramesToComputeFps = 50;
        #endregion

        #region Variables

        private readonly object m_lockFrameRate = new object();

        private double m_frameRate;

        private readonly PerformanceTimer m_fpsTimer = new PerformanceTimer();

        private int m_numberOfFramesGrabbed;

        private readonly PerformanceCounter m_grabbedImagePerSecondCounter;
        private readonly PerformanceCounter m_grabbedImagePerSecondCounterTotal;
        #endregion
        #region Properties

        /// <summary>
        /// Gets the FrameRate of the video.
        /// </summary>
        public double FrameRate
        {
            get
            {
                lock (m_lockFrameRate)
                {
                    return m_frameRate;
                }
            }
        }
        #endregion

        #region Constructor
        public FrameRateCalculator(string name)
        {
            m_fpsTimer.Start();
            try
            {
                m_grabbedImagePerSecondCounter = PlateReaderPerformanceCounterFactory.GetGrabbedImagePerSecondCounter(resetCounter: false, name);
                m_grabbedImagePerSecondCounterTotal = PlateReaderPerformanceCounterFactory.GetGrabbedImagePerSecondCounter(resetCounter: false, "Total");
                if (m_grabbedImagePerSecondCounter.ReadOnly || m_grabbedImagePerSecondCounterTotal == null)
                {
                    m_grabbedImagePerSecondCounter = null;
                    m_grabbedImagePerSecondCounterTotal = null;

                    // If counters are not successfully created, we should not use them. When an
                    //  exception is thrown from a Dispose method, the program stops and sends a
                    //  Windows Error Report.
                }
            }
            catch (Exception)
            {
                // Do not care about performance logs.
                // Will not dispose these counters.
                m_grabbedImagePerSecondCounter = null;
                m_grabbedImagePerSecondCounterTotal = null;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Increment the number of frame grabbed. Must be called each time an image is grabbed.
        /// </summary>
        /// <remarks>Very cheap method called from the driver callback thread.</remarks>
        public void IncrementNumFramesGrabbed()
        {
            m_numberOfFramesGrabbed = m_numberOfFramesGrabbed == int.MaxValue ? 0 : m_numberOfFramesGrabbed + 1;

            if (m_numberOfFramesGrabbed >= NumFramesToComputeFps)
            {
                m_fpsTimer.Stop();
                var elapsedTimeInSec = m_fpsTimer.TimeSpan.TotalMilliseconds / 1000.0;

                m_numberOfFramesGrabbed = 0;

                lock (m_lockFrameRate)
                {
                    m_frameRate = elapsedTimeInSec > 0 ? NumFramesToComputeFps / elapsedTimeInSec : 0;
                }

                m_fpsTimer.Start();
            }
            try
            {
                m_grabbedImagePerSecondCounter?.Increment();
                m_grabbedImagePerSecondCounterTotal?.Increment();
            }
            catch
            {
                // Do not care about timeouts, gaps in this data are ok.
            }
        }
        #endregion
    }
}
