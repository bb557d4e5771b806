/*
 * H.264 NAL unit header and FU-A fragmentation header (RFC 6184, section 5.3 and 5.8).
 */
namespace Lantedor.Net.Streaming.H264
{
    public enum NalUnitType : byte
    {
        Unspecified = 0,
        CodedSliceOfANonIdrPicture = 1,
        CodedSliceDataPartitionA = 2,
        CodedSliceDataPartitionB = 3,
        CodedSliceDataPartitionC = 4,
        CodedSliceIdrPicture = 5,
        SupplementalEnhancementInformation = 6,
        SequenceParameterSet = 7,
        PictureParameterSet = 8,
        AccessUnitDelimiter = 9,
        EndOfSequence = 10,
        EndOfStream = 11,
        FillerData = 12,
        StapA = 24,
        FuA = 28
    }

    public struct NalUnitHeader
    {
        private readonly byte m_value;

        public NalUnitHeader(byte value)
        {
            m_value = value;
        }

        public bool ForbiddenZeroBit
        {
            get { return (m_value & 0x80) != 0; }
        }

        public int NalRefIdc
        {
            get { return (m_value >> 5) & 0x3; }
        }

        public NalUnitType Type
        {
            get { return (NalUnitType)(m_value & 0x1F); }
        }

        public static explicit operator byte(NalUnitHeader header)
        {
            return header.m_value;
        }
    }

    public struct FuHeader
    {
        private byte m_value;

        /// <summary>Keeps the NAL unit type bits of the given NAL header, start/end/reserved cleared.</summary>
        public FuHeader(byte nalHeader)
        {
            m_value = (byte)(nalHeader & 0x1F);
        }

        public bool StartBit
        {
            get { return (m_value & 0x80) != 0; }
            set { m_value = (byte)(value ? m_value | 0x80 : m_value & ~0x80); }
        }

        public bool EndBit
        {
            get { return (m_value & 0x40) != 0; }
            set { m_value = (byte)(value ? m_value | 0x40 : m_value & ~0x40); }
        }

        public bool Reserved
        {
            get { return (m_value & 0x20) != 0; }
            set { m_value = (byte)(value ? m_value | 0x20 : m_value & ~0x20); }
        }

        public NalUnitType Type
        {
            get { return (NalUnitType)(m_value & 0x1F); }
        }

        public static explicit operator byte(FuHeader header)
        {
            return header.m_value;
        }
    }
}
