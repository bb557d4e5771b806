/*
 * An RTP packet (RFC 3550) laid over a pooled buffer: the 12-byte fixed header is read and written
 * in place in Buffer.Data and the payload follows it. The packet holds one reference on the
 * buffer; AddRef/Release forward to it.
 */
using System;
using Lantedor.Memory;

namespace Lantedor.Net.Streaming.Rtp
{
    public class RtpPacket
    {
        public const int FixedHeaderSizeInBytes = 12;

        public RtpPacket(IBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            Buffer = buffer;
        }

        public IBuffer Buffer { get; private set; }

        private byte[] Data
        {
            get { return Buffer.Data; }
        }

        public int Version
        {
            get { return Data[0] >> 6; }
            set { Data[0] = (byte)((Data[0] & 0x3F) | ((value & 0x3) << 6)); }
        }

        public bool IsPadded
        {
            get { return (Data[0] & 0x20) != 0; }
            set { Data[0] = (byte)(value ? Data[0] | 0x20 : Data[0] & ~0x20); }
        }

        public bool IsExtended
        {
            get { return (Data[0] & 0x10) != 0; }
            set { Data[0] = (byte)(value ? Data[0] | 0x10 : Data[0] & ~0x10); }
        }

        public int CsrcCount
        {
            get { return Data[0] & 0x0F; }
            set { Data[0] = (byte)((Data[0] & 0xF0) | (value & 0x0F)); }
        }

        public bool IsMarked
        {
            get { return (Data[1] & 0x80) != 0; }
            set { Data[1] = (byte)(value ? Data[1] | 0x80 : Data[1] & 0x7F); }
        }

        public PayloadType PayloadType
        {
            get { return (PayloadType)(Data[1] & 0x7F); }
            set { Data[1] = (byte)((Data[1] & 0x80) | ((byte)value & 0x7F)); }
        }

        public ushort Sequence
        {
            get { return (ushort)((Data[2] << 8) | Data[3]); }
            set
            {
                Data[2] = (byte)(value >> 8);
                Data[3] = (byte)value;
            }
        }

        public uint TimeStamp
        {
            get { return ReadUInt32(4); }
            set { WriteUInt32(4, value); }
        }

        public uint Ssrc
        {
            get { return ReadUInt32(8); }
            set { WriteUInt32(8, value); }
        }

        public DateTime ReceptionTimestamp { get; set; }

        /// <summary>Fixed header, CSRC list and extension header.</summary>
        public int HeaderSize
        {
            get
            {
                int size = FixedHeaderSizeInBytes + 4 * CsrcCount;
                if (IsExtended && Buffer.DataSize >= size + 4)
                {
                    size += 4 + 4 * ((Data[size + 2] << 8) | Data[size + 3]);
                }
                return size;
            }
        }

        public int Length
        {
            get { return Buffer.DataSize; }
        }

        public int PayloadSize
        {
            get
            {
                int padding = IsPadded && Buffer.DataSize > 0 ? Data[Buffer.DataSize - 1] : 0;
                return Math.Max(0, Buffer.DataSize - HeaderSize - padding);
            }
        }

        public void AddRef()
        {
            Buffer.AddRef();
        }

        public void Release()
        {
            Buffer.Release();
        }

        private uint ReadUInt32(int offset)
        {
            return (uint)((Data[offset] << 24) | (Data[offset + 1] << 16) | (Data[offset + 2] << 8) | Data[offset + 3]);
        }

        private void WriteUInt32(int offset, uint value)
        {
            Data[offset] = (byte)(value >> 24);
            Data[offset + 1] = (byte)(value >> 16);
            Data[offset + 2] = (byte)(value >> 8);
            Data[offset + 3] = (byte)value;
        }
    }
}
