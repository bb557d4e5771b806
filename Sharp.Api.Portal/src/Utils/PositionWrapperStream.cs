using System;
using System.IO;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    /// <summary>
    /// Write-only wrapper over a stream that can't seek (the http response of an image capture download)
    /// that reports as Position the count of bytes written, which ZipArchive asks for while it writes.
    /// </summary>
    public sealed class PositionWrapperStream : Stream
    {
        private readonly Stream m_stream;
        private long m_position;

        public PositionWrapperStream(Stream stream)
        {
            m_stream = stream;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => m_position;

        public override long Position
        {
            get { return m_position; }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_stream.Write(buffer, offset, count);
            m_position += count;
        }

        public override void Flush() => m_stream.Flush();

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
