/*
 * Builds and reads the LLDP TLVs that the PoE agent exchanges. Each TLV is a two-byte header
 * (7-bit type, 9-bit length) followed by its value. The frame generators concatenate Chassis ID
 * and Port ID TLVs built from the MAC, a TTL TLV and, for full frames, the 802.3 Power via MDI
 * TLV. TryParseHeader walks a received Ethernet frame through the same four TLVs in order using
 * one shared offset and returns the allocated power from the Power via MDI body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.Sharp.Hal
{
    public class Tlv
    {
        /// <summary>
        /// Together with subtype 2, selects the Power via MDI body in both the generator and the
        /// parser.
        /// </summary>
        private static readonly Byte[] Ieee802P3Oui    = { 0x00, 0x12, 0x0f };

        private enum TlvType
        {
            ChassisId                       = 1,
            PortId                          = 2,
            TimeToLive                      = 3,
            OrgSpecific                     = 127
        }

        /// <summary>
        /// Prefixed to the MAC in generated TLVs; the parsers copy a MAC only from a seven-byte
        /// value that starts with the matching subtype.
        /// </summary>
        private const byte ChassisIdMacAddrSubtype    = 0x04;
        private const byte PortIdMacAddrSubtype       = 0x03;

        private readonly TlvType m_type;
        private readonly List<byte> m_info;

        private Tlv(TlvType type)
        {
            m_type = type;
            m_info = new List<byte>();
        }

        private void AppendBytes(IEnumerable<byte> bytes)
        {
            m_info.AddRange(bytes);
        }

        private void AppendU16(UInt16 data)
        {
            m_info.Add((byte)(data >> 8));
            m_info.Add((byte)(data));
        }
        
        private IEnumerable<byte> GetBytes()
        {
            var result = new List<byte>();
            
            // Lengths above 511 are masked to 9 bits. E.g. a Chassis ID with 7 value bytes: (1 <<
            // 9) | 7 = 0x0207, written as 02 07.
            var hdr = ((int)m_type << 9) | (m_info.Count & 0x1ff);

            result.Add((byte)(hdr >> 8));
            result.Add((byte)(hdr));
            result.AddRange(m_info);

            return result;
        }

        private static IEnumerable<byte> GenerateChassisIdTlv(Byte[] chassisId)
        {
            var tlv = new Tlv(TlvType.ChassisId);

            tlv.AppendBytes(new byte[] { ChassisIdMacAddrSubtype });
            tlv.AppendBytes(chassisId);

            return tlv.GetBytes();
        }

        private static IEnumerable<byte> GeneratePortIdTlv(Byte[] portId)
        {
            var tlv = new Tlv(TlvType.PortId);

            tlv.AppendBytes(new byte[] { PortIdMacAddrSubtype });
            tlv.AppendBytes(portId);

            return tlv.GetBytes();
        }

        /// <summary>
        /// E.g. TTL 120 gives header 06 02 and value 00 78.
        /// </summary>
        private static IEnumerable<byte> GenerateTimeToLiveTlv(UInt16 ttl)
        {
            var tlv = new Tlv(TlvType.TimeToLive);

            tlv.AppendU16(ttl);

            return tlv.GetBytes();
        }

        /// <summary>
        /// With the 3-byte OUI and an 8-byte Power via MDI body, the length is 12 and the header is
        /// (127 &lt;&lt; 9) | 12 = 0xFE0C.
        /// </summary>
        private static IEnumerable<byte> GenerateOrgSpecificTlv(Byte[] oui, Byte subtype, Byte[] ouiInf)
        {
            var tlv = new Tlv(TlvType.OrgSpecific);

            tlv.AppendBytes(oui);
            tlv.AppendBytes(new byte[] { subtype });
            tlv.AppendBytes(ouiInf);

            return tlv.GetBytes();
        }

        /// <summary>
        /// A frame with TTL 0 and no power TLV; the agent sends it once before any full frame.
        /// </summary>
        public static byte[] GenerateFrameZeroTlv(Byte[] macAddress)
        {
            var result = new List<byte>();

            result.AddRange(GenerateChassisIdTlv(macAddress));
            result.AddRange(GeneratePortIdTlv(macAddress));
            result.AddRange(GenerateTimeToLiveTlv(0));

            return result.ToArray();
        }

        /// <summary>
        /// With a 6-byte MAC the payload is 9 + 9 + 4 + 14 = 36 bytes.
        /// </summary>
        public static byte[] GenerateFrameRequiredTlv(Byte[] macAddress, UInt16 ttl, UInt32 requestedPower, UInt32 allocatedPower)
        {
            var result = new List<byte>();

            result.AddRange(GenerateChassisIdTlv(macAddress));
            result.AddRange(GeneratePortIdTlv(macAddress));
            result.AddRange(GenerateTimeToLiveTlv(ttl));
            var pvm = PowerViaMdiTlv.CreatePdPowerViaMdiTlv(requestedPower, allocatedPower);
            var infBytes = pvm.GetBytes().ToArray();
            result.AddRange(GenerateOrgSpecificTlv(Ieee802P3Oui, 2, infBytes));

            return result.ToArray();
        }

        /// <summary>
        /// Fails without moving offset when fewer than two header bytes remain or the stated length
        /// runs past the end. On success it moves offset past the whole TLV; e.g. at offset 14 the
        /// bytes 02 07 give type 1 and size 7, and offset becomes 23.
        /// </summary>
        private static Boolean TryParseTlv(Byte[] data, ref int offset, out int type, out Byte[] info)
        {
            type = 0;
            info = new byte[0];

            if (offset < 0 || offset > (data.Length - 2))
            {
                return false;
            }

            var hdr = (data[offset] << 8) | (data[offset + 1]);
            var size = hdr & 0x01FF;

            if ((offset + size + 2) > data.Length)
            {
                return false;
            }

            type    = hdr >> 9;
            info    = new byte[size];

            Array.Copy(data, offset + 2, info, 0, size);
            offset += (size + 2);

            return true;
        }

        /// <summary>
        /// When no TLV fits at the current position, it advances one byte and retries, so it
        /// settles on the next position whose header length fits the remaining data.
        /// </summary>
        private static Boolean ScanNextTlv(Byte[] data, ref int offset, out int type, out Byte[] info)
        {
            while (offset < data.Length)
            {
                if (TryParseTlv(data, ref offset, out type, out info))
                {
                    return true;
                }
                offset++;
            }

            type = 0;
            info = new byte[0];

            return false;
        }

        /// <summary>
        /// A TLV of another type returns false, but offset has already moved past it. A Chassis ID
        /// without a seven-byte MAC value returns true and leaves chassisIdMac all zero.
        /// </summary>
        private static Boolean ScanForChassisIdMacTlv(Byte[] data, ref int offset, out Byte[] chassisIdMac)
        {
            chassisIdMac = new byte[6];

            if (!ScanNextTlv(data, ref offset, out var type, out var info))
            {
                return false;
            }

            if (type != (int)TlvType.ChassisId)
            {
                return false;
            }

            if (info.Length == 7 && info[0] == ChassisIdMacAddrSubtype)
            {
                Array.Copy(info, 1, chassisIdMac, 0, 6);
            }

            return true;
        }

        private static Boolean ScanForPortIdMacTlv(Byte[] data, ref int offset, out Byte[] portIdMac)
        {
            portIdMac = new byte[6];

            if (!ScanNextTlv(data, ref offset, out var type, out var info))
            {
                return false;
            }

            if (type != (int)TlvType.PortId)
            {
                return false;
            }

            if (info.Length == 7 && info[0] == PortIdMacAddrSubtype)
            {
                Array.Copy(info, 1, portIdMac, 0, 6);
            }

            return true;
        }

        /// <summary>
        /// ttl stays 0 when the value is not exactly two bytes.
        /// </summary>
        private static Boolean ScanForTimeToLiveTlv(Byte[] data, ref int offset, out UInt16 ttl)
        {
            ttl = 0;

            if (!ScanNextTlv(data, ref offset, out var type, out var info))
            {
                return false;
            }

            if (type != (int)TlvType.TimeToLive)
            {
                return false;
            }

            if (info.Length == 2)
            {
                ttl = (UInt16)((info[0] << 8) | info[1]);
            }

            return true;
        }

        /// <summary>
        /// Skips TLVs of another type, shorter than four bytes, or with another OUI or subtype
        /// until a match or the end of data. ouiInfo gets the bytes after the subtype.
        /// </summary>
        private static Boolean ScanForOrgSpecificTlv(Byte[] data, ref int offset, Byte[] oui, Byte subtype, out Byte[] ouiInfo)
        {
            ouiInfo = new byte[0];

            // Only works for OUIs of length 3.
            if (oui.Length != 3)
            {
                return false;
            }

            while (true)
            {
                if (!ScanNextTlv(data, ref offset, out var type, out var info))
                {
                    return false;
                }

                if (type != (int)TlvType.OrgSpecific)
                {
                    continue;
                }

                if (info.Length < 4)
                {
                    continue;
                }

                if (info[0] != oui[0] || info[1] != oui[1] || info[2] != oui[2] || info[3] != subtype)
                {
                    continue;
                }

                ouiInfo = new byte[info.Length - 4];
                Array.Copy(info, 4, ouiInfo, 0, info.Length - 4);
                break;
            }

            return true;
        }

        /// <summary>
        /// The first three scans only advance offset; their results are ignored except ttl, and a
        /// mismatch leaves offset past the TLV that failed. Returns true only when a Power via MDI
        /// TLV is found after that point; allocatedPower is 0 if its body is not eight bytes.
        /// </summary>
        public static Boolean TryParseHeader(Byte[] data, out UInt16 ttl, out UInt32 allocatedPower)
        {
            // Skip over headers:
            var offset = 14;
            // Offset 14 is the Ethernet header: destination 6, source 6 and EtherType 2 bytes.
            allocatedPower = 0;

            ScanForChassisIdMacTlv(data, ref offset, out var chassisIdMac);
            ScanForPortIdMacTlv(data, ref offset, out var portIdMac);
            ScanForTimeToLiveTlv(data, ref offset, out ttl);
            if (ScanForOrgSpecificTlv(data, ref offset, Ieee802P3Oui, 2, out var ouiInfo))
            {
                var pvm = PowerViaMdiTlv.TryParsePowerViaMdiTlv(ouiInfo);
                allocatedPower = pvm.AllocatedPower;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a hex dump, 16 bytes per line, each line prefixed with its four-digit hex offset.
        /// </summary>
        private static void Dump(Byte[] data)
        {
            for (var i = 0; i < data.Length; ++i)
            {
                if (i % 16 == 0)
                {
                    Console.Write("{0:X4}: ", i);
                }

                Console.Write("{0:X2} ", data[i]);

                if (i % 16 == 15 || i == (data.Length - 1))
                {
                    Console.WriteLine();
                }
            }
        }
    }
}
