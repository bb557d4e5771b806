using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Aggregate structure that describes an exposures time and gain value pair.
    /// </summary>
    public struct ExposureAndGain
    {
        /// <summary>
        /// The exposure time.
        /// </summary>
        public readonly TimeSpan ExposureTime;
        /// <summary>
        /// The gain value in decibels.
        /// </summary>
        public readonly double GainDecibels;

        /// <summary>
        /// Instantiate ExposureAndGain.
        /// </summary>
        /// <param name="exposureTime">Exposure time.</param>
        /// <param name="gainDecibels">Gain in decibels.</param>
        public ExposureAndGain(TimeSpan exposureTime, double gainDecibels)
        {
            // The struct is immutable. The copy constructor gives the same result as plain struct
            // assignment, since both fields are copied by value.
            ExposureTime = exposureTime;
            GainDecibels = gainDecibels;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="exposureAndGain"></param>
        public ExposureAndGain(ExposureAndGain exposureAndGain)
        {
            ExposureTime = exposureAndGain.ExposureTime;
            GainDecibels = exposureAndGain.GainDecibels;
        }
    }
}
