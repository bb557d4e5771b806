/*
 * Checks whether an exposure time with a flash fraction gives a valid exposure pulse.
 */
using System;

namespace EvoInterfaceControl.LprControl
{
    internal interface IExposureTimeVsPcbVersionLogger
    {
        void CheckValidityOfExposurePulse(TimeSpan exposureTime, double flashFraction);
    }
}
