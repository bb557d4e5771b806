/*
 * The FPGA's NOR flash (\\.\FpgaFlash, FpgaFlashDriverAccess) as a seekable stream of the flash's
 * size: reads go through in blocks, writes are programmed page by page (a page write never crosses
 * a page boundary), EraseChip erases every erase block. Programming only clears bits: erase first.
 */
using System;
using System.IO;
using FpgaFlashInterface;

namespace Lantedor.Sharp.Firmware.Helpers
{
    internal class NorFlashStream : Stream
    {
        private const int ReadBlockSize = 4096;

        private readonly FpgaFlashDriverAccess m_flash;
        private readonly NorFlashInfo m_info;
        private long m_position;

        public NorFlashStream()
        {
            m_flash = FpgaFlashDriverAccess.GetInstance();
            m_info = m_flash.NorScan();
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => true;

        public override long Length => m_info.Size;

        public override long Position
        {
            get { return m_position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public void EraseChip()
        {
            for (int address = 0; address < m_info.Size; address += m_info.EraseSize)
            {
                m_flash.Erase(address, m_info.EraseSize);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Min(count, Length - m_position);
            int done = 0;
            while (done < count)
            {
                int length = Math.Min(ReadBlockSize, count - done);
                var data = m_flash.Read((int)m_position, length);
                Array.Copy(data, 0, buffer, offset + done, length);
                m_position += length;
                done += length;
            }
            return done;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_position + count > Length)
            {
                throw new IOException("Write beyond the end of the flash");
            }

            int done = 0;
            while (done < count)
            {
                int length = Math.Min(m_info.PageSize - (int)(m_position % m_info.PageSize), count - done);
                var page = new byte[length];
                Array.Copy(buffer, offset + done, page, 0, length);
                m_flash.Write((int)m_position, page, length);
                m_position += length;
                done += length;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? m_position + offset : Length + offset;
            if (position < 0 || position > Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            m_position = position;
            return m_position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("The flash size is fixed");
        }

        public override void Flush()
        {
        }
    }
}
