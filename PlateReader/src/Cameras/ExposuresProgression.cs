/*
 * Builds a table of exposure time and gain steps that stays fixed after construction, and serves
 * lookups into it. In fixed mode the table holds only the configured shutter time and gain.
 * Otherwise it is generated between the configured minimum and maximum pairs using the exposure
 * step factor. The accessors return new arrays or single entries, never the internal array.
 */
using System.Collections.Generic;
using System.Linq;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// This class is responsible for generating the exposure table used by <see cref="EvoContextAutoExposure"/>.
    /// </summary>
    internal class ExposuresProgression
    {
        #region Variables
        private readonly ExposureAndGain[] m_exposureAndGains;

        #endregion

        #region Properties
        /// <summary>
        /// <see cref="EvoContextAutoExposure.ExposuresProgression"/>
        /// </summary>
        public int NumExposures => m_exposureAndGains.Length;
        #endregion

        #region Constructor
        public ExposuresProgression(CameraExposureSettings exposureSettings, double exposureStepFactor)
        {
            // Settings in milliseconds and decibels become TimeSpan and Gain before the builder
            // gets them; the step factor passes through unchanged.
            if (exposureSettings.ExposureMode != ExposureMode.Fixed)
            {
                var exposureTimeMin = TimeSpanUtilities.FromMillisecondsAccurate(exposureSettings.ShutterTimeMin);
                var exposureTimeMax = TimeSpanUtilities.FromMillisecondsAccurate(exposureSettings.ShutterTimeMax);
                var gainMin = Gain.FromDecibels(exposureSettings.GainMin);
                var gainMax = Gain.FromDecibels(exposureSettings.GainMax);

                m_exposureAndGains = ExposureLevelsBuilder.Build(new ExposureAndGain(exposureTimeMin, gainMin),
                    new ExposureAndGain(exposureTimeMax, gainMax), exposureStepFactor);
            }
            else
            {
                m_exposureAndGains = new []
                {
                    new ExposureAndGain(
                        TimeSpanUtilities.FromMillisecondsAccurate(exposureSettings.ShutterTime),
                        Gain.FromDecibels(exposureSettings.Gain))
                };
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// <see cref="EvoContextAutoExposure.GetExposureAndGain"/>.
        /// </summary>
        public ExposureAndGain GetExposureAndGain(int exposureIndex)
        {
            // Out-of-range indexes are clamped rather than rejected: -3 gives the first step, and
            // index 10 on a 6-step table gives the last.
            if (exposureIndex < 0)
            {
                exposureIndex = 0;
            }
            else if (exposureIndex >= m_exposureAndGains.Length)
            {
                exposureIndex = m_exposureAndGains.Length - 1;
            }

            return m_exposureAndGains[exposureIndex];
        }

        /// <summary>
        /// Get the exposure time and gain for every step.
        /// </summary>
        /// <returns>The list of <see cref="ExposureAndGain"/>.</returns>
        public IList<ExposureAndGain> GetAllExposures()
        {
            // ToArray returns a new array, so callers that change the returned list leave the
            // table untouched.
            return m_exposureAndGains.ToArray();
        }

        /// <summary>
        /// Gets all the exposure times, in milliseconds, as an array.
        /// </summary>
        public double[] GetAllExposureTimes()
        {
            // Exposure times are converted back to milliseconds, in table order.
            return m_exposureAndGains.Select(eg => eg.ExposureTime.TotalMilliseconds).ToArray();
        }
        #endregion
    }
}
