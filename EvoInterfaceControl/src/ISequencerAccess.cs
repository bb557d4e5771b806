/*
 * Sends one exposure setting, given as raw analog and digital register values, to the sequencer
 * together with an integer tag.
 */
using System;

namespace EvoInterfaceControl
{
    internal interface ISequencerAccess
    {
        void SetLprExposureWithTag(UInt16 exposureRegisterValue,
            UInt16 gainAnalogRegisterValue,
            UInt16 gainDigitalStageRegisterValue,
            Int32 tag);
    }
}
