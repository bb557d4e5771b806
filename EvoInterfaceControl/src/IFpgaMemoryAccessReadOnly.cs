/*
 * Reads one uint at an address under a given base address.
 */
namespace EvoInterfaceControl
{
    public interface IFpgaMemoryAccessReadOnly
    {
        uint ReadAddress(uint baseAddress, uint address);
    }
}
