/*
 * Opens a pcap capture file for reading and parses its global header right away. Packets are then
 * produced one at a time from the same stream as Packets is enumerated. The constructor leaves the
 * stream just after the global header, Packets seeks back there on each enumeration, and Dispose
 * closes the stream, so Packets must not be enumerated after disposal.
 */
using Lantedor.Memory;
using System;
using System.Collections.Generic;
using System.IO;

namespace PcapReader
{
    public class PcapFile : IDisposable
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the PcapFile class.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="bufferPool"></param>
        public PcapFile(string filename, IBufferPool bufferPool)
        {
            m_stream = new FileStream(filename,
                                      FileMode.Open,
                                      FileAccess.Read,
                                      FileShare.ReadWrite);
            Header = new PcapGlobalHeader();

            // If the global header fails to read, for instance on a wrong magic number, the stream
            // is disposed here, since no object reaches the caller to dispose.
            try
            {
                Header.Read(m_stream);
            }
            catch
            {
                m_stream.Dispose();
                throw;
            }
            m_bufferPool = bufferPool;
        }

        #endregion

        #region Properties
        public PcapGlobalHeader Header { get; set; }
        public IEnumerable<PcapPacket> Packets
        {
            get
            {
                // Each new enumeration restarts at the first packet, just past the 24-byte global
                // header.
                m_stream.Seek(PcapGlobalHeader.Size, SeekOrigin.Begin);

                // Reading stops only when a packet's Read leaves the position exactly at the
                // file's end.
                while (m_stream.Position != m_stream.Length)
                {
                    var packet = new PcapPacket(m_bufferPool);
                    packet.Read(m_stream);
                    yield return packet;
                }
            }
        }

        public void Dispose()
        {
            m_stream.Dispose();
        }

        #endregion

        #region Fields

        protected Stream m_stream;
        protected IBufferPool m_bufferPool;
        #endregion
    }
}
