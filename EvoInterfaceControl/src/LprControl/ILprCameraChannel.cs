/*
 * Extends ICameraChannel with an event that delivers image bytes with their metadata, and with two
 * ways to program exposure time, gain and flash settings.
 */
using Quanevik;
using Lantedor.CameraExposureUtilities;
using System;
using System.Collections.Generic;

namespace EvoInterfaceControl.LprControl
{
    /// <summary>
    /// Encapsulates the full functionality of a single camera channel
    /// </summary>
    public interface ILprCameraChannel : ICameraChannel
    {
        event NewLprImageReceivedDelegate NewLprImageReceived;

        void SetRepeatedManualExposureGainAndFlashUsingSequencer(int frameIndex, int frameCount, TimeSpan exposureTime, Gain gain, double flashFraction, int tag);
        /// <summary>
        /// Takes a read-only list of exposure entries, and a flag for whether repeated commands are
        /// stopped.
        /// </summary>
        void SetSequenceOfExposures(IReadOnlyList<ExposureTimeGainFlashTag> exposures, bool stopRepeatedCommands);
    }
}
