/*
 * Wraps one encoded frame held in a pooled, reference-counted buffer and splits it into units by
 * scanning for 0,0,1 start codes. The constructor records each unit's offset and length once.
 * RtpPackets hands those ranges to a Nalu2RtpConverter lazily, on every enumeration. Units before
 * the first picture slice stay separate, while that slice and everything after it form one last
 * unit, whose size drives the packet estimate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lantedor.Memory;
using Lantedor.Net.Streaming.H264;
using Lantedor.Net.Streaming.Rtp;
using H264Reader;

namespace H264Reader
{
    public class H264Frame : IDisposable
    {
        private H264FrameHeader header;
        private bool m_disposed;

        private List<int> m_nalBegin;
        private List<int> m_nalLengh;
        private IBuffer Data;
        public byte[] NalSep = new byte[] { 0, 0, 1 };
        /// <summary>
        /// Largest payload per packet: 1452 minus the RTP fixed header minus one byte, which is
        /// 1439 with a 12-byte header.
        /// </summary>
        private readonly int maxPacketPayload = 1452 - RtpPacket.FixedHeaderSizeInBytes - 1;

        private readonly IBufferPool m_bufferPool;

        private readonly Nalu2RtpConverter m_rtpPacketizer;

        public H264FrameHeader Header
        {
            get { return this.header; }
        }

        public int NalTotal { get; private set; }

        public int EstPacketsTotal { get; private set; }
        public int BytesTotal { get { return Data.DataSize; } }

        public IEnumerable<RtpPacket> RtpPackets
        {
            get
            {
                for (int index = 0; index < NalTotal; index++)
                {
                    // Nothing is cached, so each enumeration converts every unit again from the
                    // shared buffer, stamped with the header's timestamp and elapsed time.
                    foreach (var packet in m_rtpPacketizer.ConvertNalu(Data.Data, m_nalBegin[index], m_nalLengh[index], header.Timestamp, header.Elapsed, true))
                    {
                        yield return packet;
                    }
                }
            }
        }

        public RtpPacket GetNextRtpPacket(int index)
        {
            
            int position = 0;
            foreach (var packet in this.RtpPackets)
            {
                if (position++ == index)
                {
                    return packet;
                }
                packet.Buffer.Release();
            }
            return null;
        }
        /// <summary>
        /// Copies unmanaged bytes into a new pool buffer and takes no extra reference, since the
        /// frame is that buffer's only holder; the timestamp is the current local time.
        /// </summary>
        public H264Frame(IntPtr framePtr, int framelenth, TimeSpan frameStamp, IBufferPool bufferPool, int frameRateNum, int frameRateDen, int ssrc = -1) :
            this(GetBufferAndCopyData(framePtr, framelenth, bufferPool), bufferPool, DateTime.Now, frameStamp, false, ssrc)
        {

        }

        private static IBuffer GetBufferAndCopyData(IntPtr framePtr, int framelenth, IBufferPool bufferPool)
        {
            var data = bufferPool.GetBuffer(framelenth, "H264Frame");
            Marshal.Copy(framePtr, data.Data, 0, framelenth);
            data.DataSize = framelenth;
            return data;
        }

        /// <summary>
        /// Adds a reference to the caller's buffer, so the caller's reference and this frame's are
        /// released separately.
        /// </summary>
        public H264Frame(IBuffer data, IBufferPool bufferPool, DateTime timestamp, TimeSpan elapsed) :
            this(data, bufferPool, timestamp, elapsed, true)
        { }

        private H264Frame(IBuffer data, IBufferPool bufferPool, DateTime timestamp, TimeSpan elapsed, bool shouldAddRef, int ssrc = -1)
        {
            Data = data;
            if (shouldAddRef)
            {
                Data.AddRef();
            }
            m_bufferPool = bufferPool;
            NalUnitType type;
            m_nalBegin = new List<int>();
            m_nalLengh = new List<int>();
            int location;
            int begin = 0;
            byte nextHeader = 0;
            int nalSize;

            while (true)
            {

                // location is used as the offset just past a 0,0,1 separator, or -1 when none is
                // left; nextHeader is the byte that opens the unit found there.
                nextHeader = Finder.FindNextCommand(data.Data, NalSep, begin, out location);
                NalUnitHeader nalHeader = new NalUnitHeader(nextHeader);
                type = nalHeader.Type;

                // With no further separator, the pending unit runs to the end of the data (the
                // whole buffer if none was found) and the frame is marked non-key.
                if (location == -1)
                {
                    m_nalBegin.Add(begin);
                    m_nalLengh.Add(data.DataSize - begin);
                    NalTotal++;
                    header = new H264FrameHeader(false, timestamp, elapsed);
                    break;
                }
                else
                    nalSize = ((data.Data[location - NalSep.Length - 1] == 0) ? 1 : 0);

                // At the first slice after an earlier unit, the pending unit is closed and the
                // slice takes the rest of the buffer; the frame counts as a key frame only for an
                // IDR slice.
                if (begin != 0 && (type == NalUnitType.CodedSliceIdrPicture || type == NalUnitType.CodedSliceOfANonIdrPicture))
                {
                    m_nalBegin.Add(begin);
                    m_nalLengh.Add(location - NalSep.Length - nalSize - begin);
                    NalTotal++;

                    m_nalBegin.Add(location);
                    m_nalLengh.Add(data.DataSize - location);
                    NalTotal++;
                    header = new H264FrameHeader(type == NalUnitType.CodedSliceIdrPicture, timestamp, elapsed);
                    break;
                }
                else if (begin != 0)
                {
                    m_nalBegin.Add(begin);
                    m_nalLengh.Add(location - NalSep.Length - nalSize - begin);
                    NalTotal++;
                }

                begin = location;
            }

            // Each earlier unit counts as one packet and the last is split by ceiling division:
            // three units with a 5000-byte last one give 2 + ceil(5000 / 1439) = 6.
            EstPacketsTotal = NalTotal - 1 + ((m_nalLengh[NalTotal - 1] + maxPacketPayload - 1) / maxPacketPayload);
            m_rtpPacketizer = new Nalu2RtpConverter(m_bufferPool, ssrc);

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// m_disposed makes any later Dispose do nothing, so the buffer reference is released once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (RtpPackets.GetEnumerator().Current != null)
                    {
                        RtpPackets.GetEnumerator().Current.Buffer.Release();
                    }
                    var refCount = Data.ReferenceCount;

                    Data.Release();
                }
            }

            m_disposed = true;
        }
    }
}
