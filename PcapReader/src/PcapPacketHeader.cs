/*
 * Parses the 16-byte record header that comes before each packet in a pcap file. It holds a
 * seconds and microseconds timestamp followed by two length fields, each read as four bytes in the
 * machine's byte order. Read also builds Timestamp from the two timestamp parts.
 */
using System;
using System.IO;

namespace PcapReader
{
    public class PcapPacketHeader
    {
        #region Properties

        /// <summary>
        /// This value represents the real size of the capture
        /// </summary>
        public uint ActualDataLength
        {
            get;
            set;
        }

        /// <summary>
        /// This value represents the size at the network
        /// </summary>
        public uint OriginalDataLength
        {
            get;
            set;
        }

        /// <summary>
        /// Timestamp Seconds + Microseconds
        /// </summary>
        public DateTime Timestamp
        {
            get;
            set;
        }

        public uint TimestampMicroSeconds
        {
            get;
            set;
        }

        public uint TimestampSeconds
        {
            get;
            set;
        }

        #endregion

        #region Methods

        public void Read(Stream stream)
        {
            var buffer = new byte[4];

            stream.Read(buffer, 0, 4);
            TimestampSeconds = BitConverter.ToUInt32(buffer, 0);

            stream.Read(buffer, 0, 4);
            TimestampMicroSeconds = BitConverter.ToUInt32(buffer, 0);

            // Seconds are added to 1 January 1970, and the microseconds are cut to whole
            // milliseconds by integer division; for example, 1999 microseconds adds 1 ms and the
            // rest is dropped.
            Timestamp = new DateTime(1970, 1, 1) +
                new TimeSpan(0, 0, 0, (int)TimestampSeconds) +
                  new TimeSpan(0, 0, 0, 0, (int)TimestampMicroSeconds / 1000);

            stream.Read(buffer, 0, 4);
            ActualDataLength = BitConverter.ToUInt32(buffer, 0);

            stream.Read(buffer, 0, 4);
            OriginalDataLength = BitConverter.ToUInt32(buffer, 0);
        }

        #endregion
    }
}
