/*
 * Reads and writes 32-bit values at an offset from a base address fixed at construction, passing
 * the base and the offset to FpgaMemoryAccess on every call.
 */
using System;

namespace EvoInterfaceControl
{
    internal class I2CAccess
    {
        public readonly UInt32 m_baseAddress;

        public I2CAccess(UInt32 baseAddress)
        {
            m_baseAddress = baseAddress;
        }

        public UInt32 Read(UInt32 address)
        {
            return FpgaMemoryAccess.ReadAddress(m_baseAddress, address);
        }

        public void Write(UInt32 address, UInt32 value)
        {
            FpgaMemoryAccess.WriteAddress(m_baseAddress, address, value);
        }
    }
}
