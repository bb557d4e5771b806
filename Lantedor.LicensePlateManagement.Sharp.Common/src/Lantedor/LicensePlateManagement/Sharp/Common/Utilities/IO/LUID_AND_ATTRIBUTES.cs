/*
 * Byte-packed native layouts for a locally unique identifier and for its pairing with attribute
 * bits.
 */
using System.Runtime.InteropServices;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO
{
    /// <summary>
    /// The struct is 8 bytes; the full 64-bit id is HighPart shifted left by 32, plus LowPart read
    /// as unsigned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LUID
    {
        /// <summary>
        /// Specifies the low order 32 bits of the 64 bit LUID.
        /// </summary>
        public int LowPart;

        /// <summary>
        /// Specifies the high order 32 bits of the 64 bit LUID.
        /// </summary>
        public int HighPart;
    }

    /// <summary>
    /// Packed to 12 bytes with no gap: 8 for the LUID, then 4 for Attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LUID_AND_ATTRIBUTES
    {
        /// <summary>
        /// Specifies an LUID value.
        /// </summary>
        public LUID pLuid;

        /// <summary>
        /// Specifies attributes of the LUID.
        /// </summary>
        public int Attributes;
    }
}
