/*
 * Holds per-image metadata for one LPR frame, built by the camera channel for each received image.
 * Most values are fixed at construction. Gain and PixelFormat stay settable, and the pixel format
 * starts as Mono8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.LprControl
{
    internal class LprImageMetaData : ILprImageMetaData
    {
        private readonly TimeSpan m_timeSpan;
        private readonly long m_index;
        private readonly int m_exposureAndGainTag;

        public TimeSpan TimeSpan => m_timeSpan;
        public DateTime TimeStamp { get; }

        public long Index => m_index;
        public TimeSpan ExposureTime { get; }
        public Gain Gain { get; set; }

        public int ExposureAndGainTag => m_exposureAndGainTag;
        public PixelFormatEnum PixelFormat { get; set; }

        public bool[] InputPinStates { get; }

        /// <summary>
        /// Always 1, whatever flash fraction the exposure actually requested.
        /// </summary>
        public double FlashFraction => 1;

        public double IrisPosition { get; }

        public bool IsIrisChanging { get; }

        public LprImageMetaData(
            DateTime timeStamp,
            TimeSpan timeSpan,
            long index,
            TimeSpan exposureTime,
            Gain gain,
            int exposureAndGainTag,
            double irisPosition,
            bool isIrisChanging,
            IReadOnlyList<bool> inputPinStates)
        {
            m_timeSpan = timeSpan;
            this.TimeStamp = timeStamp;
            m_index = index;
            ExposureTime = exposureTime;
            Gain = gain;
            m_exposureAndGainTag = exposureAndGainTag;
            IrisPosition = irisPosition;
            IsIrisChanging = isIrisChanging;
            PixelFormat = PixelFormatEnum.Mono8;
            // Copies the pin states into a new array, so later changes to the source list do not
            // reach it. A null list leaves the property null.
            this.InputPinStates = inputPinStates?.ToArray();
        }
    }

}
