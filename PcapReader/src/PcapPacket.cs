/*
 * Reads one capture record and exposes it. Read parses the record header from the stream, checks
 * the declared captured length, then fills a pooled buffer with that many bytes. The header and
 * payload properties parse that buffer again on every access, so they only work after Read and
 * before Dispose. Dispose gives the buffer back to the pool once and clears the references.
 */
using System.IO;
using System.Linq;
using Lantedor.Memory;
using PcapReader.Headers;

namespace PcapReader
{
    /// <summary>
    /// This class represents a packet read from a pcap file. It contains the packet header as well
    /// as the raw packet data.
    /// </summary>
    public class PcapPacket
    {
        /// <summary>
        /// Supplied at construction; Read takes its buffer from this pool, and Dispose drops the
        /// reference.
        /// </summary>
        private IBufferPool m_bufferPool;
        /// <summary>
        /// Set by the first Dispose, so later calls do nothing.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Gets the pcap packet header.
        /// </summary>
        /// <value>
        /// The pcap header.
        /// </value>
        public PcapPacketHeader PcapHeader { get; private set; }

        /// <summary>
        /// Gets the network packet headers.
        /// </summary>
        /// <value>
        /// The network packet headers.
        /// </value>
        public DataHeaders NetworkPacketHeaders
        {
            get
            {
                // Builds and parses a new DataHeaders from the start of the buffer on every
                // access, so the size and payload properties repeat this parse each time.
                var dataStream = new MemoryStream(Data.Data);
                var dataHeaders = new DataHeaders();
                dataHeaders.Read(dataStream);
                return dataHeaders;
            }
        }

        /// <summary>
        /// Gets the size of the network packet data.
        /// </summary>
        /// <value>
        /// The network packet data size.
        /// </value>
        public int NetworkPacketDataSize => (int) NetworkPacketHeaders.DataLength;

        /// <summary>
        /// Gets the network packet data.
        /// </summary>
        /// <value>
        /// The network packet data.
        /// </value>
        public byte[] NetworkPacketData
        {
            // Skips the first Size bytes of the buffer and copies the rest into a new array; for
            // example, with a header Size of 42, the payload starts at byte 42.
            get { return Data.Data.Skip((int) NetworkPacketHeaders.Size).ToArray(); }
        }

        /// <summary>
        /// Gets the buffer containing the data read from the pcap file.
        /// </summary>
        private IBuffer Data { get; set; }

        public void Read(Stream stream)
        {
            // Read the header first
            PcapHeader = new PcapPacketHeader();
            // The record header must be read first because it gives the length of the data bytes
            // that follow it in the stream.
            PcapHeader.Read(stream);

            // Read the packet data
            var dataLength = (long) PcapHeader.ActualDataLength;
            // Rejects lengths that don't fit an int buffer and, on seekable streams, lengths past
            // the remaining bytes: with Length 1000 and Position 990, a length of 20 throws.
            // Non-seekable streams get only the range check.
            if (dataLength < 0 || dataLength > int.MaxValue ||
                (stream.CanSeek && dataLength > stream.Length - stream.Position))
            {
                throw new InvalidDataException("The pcap packet length is outside the bounds of the capture data.");
            }

            // The buffer belongs to this packet until Dispose releases it to the pool.
            Data = m_bufferPool.GetBuffer((int) dataLength, "PcapPacket");
            stream.Read(Data.Data, 0, (int) dataLength);
            Data.DataSize = (int) dataLength;
        }

        public PcapPacket(IBufferPool bufferPool)
        {
            m_bufferPool = bufferPool;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources</summary>
        public void Dispose()
        {
            // Runs the managed cleanup path.
            Dispose(true);
            // Take this object off the finalization queue and prevent finalization code for this object
            // from executing a second time.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources</summary>
        /// <param name="isDisposing">
        /// true to release both managed and unmanaged resources; false to release only unmanaged
        /// resources.</param>
        private void Dispose(bool isDisposing)
        {
            if (!m_isDisposed)
            {
                if (isDisposing)
                {
                    // Release the data buffer back to the pool
                    Data?.Release();
                    Data = null;

                    m_bufferPool = null;
                    PcapHeader = null;
                }
                m_isDisposed = true;
            }
        }
    }
}
