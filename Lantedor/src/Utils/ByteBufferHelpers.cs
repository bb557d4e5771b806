/*
 * Reads integers stored little-endian in a byte array.
 */
namespace Lantedor.Utils
{
    public static class ByteBufferHelpers
    {
        public static short GetInt16(byte[] buffer, int offset)
        {
            return (short)GetUInt16(buffer, offset);
        }

        public static int GetInt32(byte[] buffer, int offset)
        {
            return (int)GetUInt32(buffer, offset);
        }

        public static long GetInt64(byte[] buffer, int offset)
        {
            return (long)GetUInt64(buffer, offset);
        }

        public static ushort GetUInt16(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        public static uint GetUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
        }

        public static ulong GetUInt64(byte[] buffer, int offset)
        {
            return GetUInt32(buffer, offset) | ((ulong)GetUInt32(buffer, offset + 4) << 32);
        }
    }
}

namespace Lantedor.Utils
{
    public static class FileSizeExtensions
    {
        public static string FormatFileSize(this long size)
        {
            return new FileSize(size).ToString();
        }
    }
}
