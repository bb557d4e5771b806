/*
 * Holds between 1 and 16 equally sized SingleBuffer objects, giving each slot's byte array by
 * index and its pinned address through AddressOfBuffer.
 */
using System;

namespace Quanevik
{
    public class RingBuffer : IDisposable
    {
        public const int MaxNumberOfBuffers = 16;

        private SingleBuffer[] m_singleBuffers;

        public int Count => m_singleBuffers.Length;

        /// <summary>
        /// An index of Count or more throws IndexOutOfRangeException from the underlying array.
        /// </summary>
        public byte[] this[uint pIndex] => m_singleBuffers[pIndex].Buffer;

        public RingBuffer(int pNumberOfBuffers, int pBufferSize)
        {
            // Counts outside 1 to MaxNumberOfBuffers are rejected before anything is allocated.
            if (pNumberOfBuffers < 1 || pNumberOfBuffers > MaxNumberOfBuffers)
                throw new Exception(string.Format("Incorrect NumberOfBuffers asked {0} Minimum 1 Maximum {1}",
                    pNumberOfBuffers, MaxNumberOfBuffers));

            m_singleBuffers = new SingleBuffer[pNumberOfBuffers];
            SafeAllocateBuffers(pBufferSize);
        }

        private void SafeAllocateBuffers(int pBufferSize)
        {
            for (var h = 0; h < m_singleBuffers.Length; h++)
                try
                {
                    m_singleBuffers[h] = new SingleBuffer(pBufferSize);
                }
                catch (Exception pex)
                {
                    // Slot h failed and was never assigned, so cleanup starts one below it; a
                    // failure at slot 2 disposes slots 1 and 0, then throws the wrapped message.
                    h--;
                    for (; h >= 0; h--) m_singleBuffers[h].Dispose();
                    throw new Exception(string.Format("Error in SafeAllocateBuffers: {0}", pex.Message));
                }
        }

        public IntPtr AddressOfBuffer(uint pIndex)
        {
            return m_singleBuffers[pIndex].AddressOfBuffer;
        }

        public void Dispose()
        {
            // After the first call the array is null, so a second Dispose returns at once.
            if (m_singleBuffers == null) return;
            for (var h = 0; h < m_singleBuffers.Length; h++) m_singleBuffers[h].Dispose();
            m_singleBuffers = null;
        }
    }
}
