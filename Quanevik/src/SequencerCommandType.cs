/*
 * Command targets, numbered LprI2C 0, CtxI2C 1, FpgaBar0 2, FpgaBar1 3.
 */
namespace Quanevik
{
    public enum SequencerCommandType
    {
        LprI2C = 0,
        CtxI2C,
        FpgaBar0,
        FpgaBar1
    }
}
