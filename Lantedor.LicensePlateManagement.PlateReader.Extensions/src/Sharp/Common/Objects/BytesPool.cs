/*
 * Reuses byte arrays of a given size for image copies. GetBytesArray returns the one shared array of
 * that size (its content is only valid until the next call for the same size); GetBytesArrayExclusive
 * hands out an array no one else gets until it is given back with Redeem. The Security Center and
 * patroller extensions (PlateReader.Extensions) copy camera images into them.
 */
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects
{
    public class BytesPool
    {
        private readonly Dictionary<int, byte[]> m_shared = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, Stack<byte[]>> m_free = new Dictionary<int, Stack<byte[]>>();
        private readonly object m_lock = new object();

        public byte[] GetBytesArray(int size)
        {
            lock (m_lock)
            {
                if (!m_shared.TryGetValue(size, out var bytes))
                {
                    bytes = new byte[size];
                    m_shared[size] = bytes;
                }

                return bytes;
            }
        }

        public byte[] GetBytesArrayExclusive(int size)
        {
            lock (m_lock)
            {
                if (m_free.TryGetValue(size, out var free) && free.Count > 0)
                {
                    return free.Pop();
                }
            }

            return new byte[size];
        }

        public void Redeem(byte[] bytes)
        {
            if (bytes == null)
            {
                return;
            }

            lock (m_lock)
            {
                if (!m_free.TryGetValue(bytes.Length, out var free))
                {
                    free = new Stack<byte[]>();
                    m_free[bytes.Length] = free;
                }

                free.Push(bytes);
            }
        }
    }
}
