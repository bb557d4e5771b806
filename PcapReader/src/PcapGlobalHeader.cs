/*
 * Parses the 24-byte global header at the start of a pcap file, reading the fields in the order
 * they are stored. BitConverter reads each value in the machine's byte order, with no swapping. If
 * the magic number does not match, an exception is thrown before any other field is read.
 */
using System;
using System.IO;

namespace PcapReader
{
    public class PcapGlobalHeader
    {
        #region Properties

        public uint MagicNumber { get; set; }

        public ushort MajorVersion { get; set; }

        public uint MaxPacketLength { get; set; }

        public ushort MinorVersion { get; set; }

        public uint NetworkType { get; set; }

        public uint TimestampAccuracy { get; set; }

        public int TimeZoneCorrection { get; set; }

        /// <summary>
        /// The sum of the field widths read below is 4+2+2+4+4+4+4 = 24, and PcapFile seeks to this
        /// offset to reach the first packet.
        /// </summary>
        public static uint Size => 24;

        #endregion

        #region Methods

        public void Read(Stream stream)
        {
            var buffer = new byte[4];

            stream.Read(buffer, 0, 4);
            MagicNumber = BitConverter.ToUInt32(buffer, 0);

            // A file written in the opposite byte order reads its magic number byte-swapped here
            // and fails this check.
            if (MagicNumber != PCAPMagicNumber)
            {
                throw new Exception("Invalid file format");
            }

            stream.Read(buffer, 0, 2);
            MajorVersion = BitConverter.ToUInt16(buffer, 0);

            stream.Read(buffer, 0, 2);
            MinorVersion = BitConverter.ToUInt16(buffer, 0);

            stream.Read(buffer, 0, 4);
            TimeZoneCorrection = BitConverter.ToInt32(buffer, 0);

            stream.Read(buffer, 0, 4);
            TimestampAccuracy = BitConverter.ToUInt32(buffer, 0);

            stream.Read(buffer, 0, 4);
            MaxPacketLength = BitConverter.ToUInt32(buffer, 0);

            stream.Read(buffer, 0, 4);
            NetworkType = BitConverter.ToUInt32(buffer, 0);
        }

        #endregion

        #region Fields

        protected const uint PCAPMagicNumber = 0xa1b2c3d4;

        #endregion
    }
}
