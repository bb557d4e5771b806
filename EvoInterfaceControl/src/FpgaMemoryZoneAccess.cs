/*
 * Binds an IFpgaMemoryAccess to one base address, so its users work with offsets inside a single
 * register block; every read, write and modify adds the stored base.
 */
namespace EvoInterfaceControl
{
    internal class FpgaMemoryZoneAccess
    {
        private readonly uint m_baseAddress;
        private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;

        public FpgaMemoryZoneAccess(IFpgaMemoryAccess fpgaMemoryAccess, uint baseAddress)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            m_baseAddress = baseAddress;
        }

        /// <summary>
        /// Only computes the address and does not touch the hardware; for example, base 589824 with
        /// offset 4 gives 589828.
        /// </summary>
        public uint FullAddress(uint address)
        {
            return m_baseAddress + address;
        }

        public void Modify(uint address, uint setBits, uint clrBits)
        {
            m_fpgaMemoryAccess.ModifyAddress(m_baseAddress, address, setBits, clrBits);
        }

        public uint Read(uint address)
        {
            return m_fpgaMemoryAccess.ReadAddress(m_baseAddress, address);
        }

        public void Write(uint address, uint value)
        {
            m_fpgaMemoryAccess.WriteAddress(m_baseAddress, address, value);
        }
    }
}
