/*
 * Forwards tagged exposure register values to a DriverAdapter owned by each instance. Any nonzero
 * driver return code is turned into a thrown Exception, so callers see either success or an
 * exception.
 */
using System;
using Quanevik;

namespace EvoInterfaceControl
{
    internal class SequencerAccess : ISequencerAccess
    {
        private readonly DriverAdapter m_driverAdapter = new DriverAdapter();

        public void SetLprExposureWithTag(UInt16 exposureRegisterValue,
            UInt16 gainAnalogRegisterValue,
            UInt16 gainDigitalStageRegisterValue,
            Int32 tag)
        {
            Int32 returnValue = m_driverAdapter.SetLprExposureWithTag(exposureRegisterValue,
                gainAnalogRegisterValue, gainDigitalStageRegisterValue, tag);
            if (returnValue != 0)
            {
                throw new Exception("Error when calling SetLprExposureWithTag.");
            }
        }
    }
}
