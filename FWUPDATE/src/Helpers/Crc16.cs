/*
 * Computes a table-driven 16-bit CRC using the reflected polynomial 0xA001, a zero start value and
 * no final XOR. The constructor builds the 256-entry table once. ComputeChecksumBytes returns the
 * checksum of the first length bytes as two bytes in the platform's byte order.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Sharp.Firmware.Helpers
{
    class Crc16
    {
        private const ushort Polynomial = 0xA001;
        private readonly ushort[] m_table = new ushort[256];

        public Crc16()
        {
            for (ushort i = 0; i < m_table.Length; ++i)
            {
                ushort value = 0;
                var temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ Polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                // Example: for i = 1 the eight shift steps produce 0xC0C1.
                m_table[i] = value;
            }
        }

        private ushort ComputeChecksum(IList<byte> bytes, int length)
        {
            ushort crc = 0;
            if (length > bytes.Count)
            {
                // A length beyond the buffer yields 0, the same value an empty input gives.
                return 0;
            }
            for (int i = 0; i < length; ++i)
            {
                var index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ m_table[index]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes, int length)
        {
            var crc = ComputeChecksum(bytes, length);
            return BitConverter.GetBytes(crc);
        }
    }
}
