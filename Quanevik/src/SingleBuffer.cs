/*
 * Allocates one byte array of at most 4194304 bytes and pins it with a GCHandle, so the garbage
 * collector cannot move it and AddressOfBuffer stays valid until Dispose frees the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Quanevik
{
    internal class SingleBuffer : IDisposable
    {
        private GCHandle m_gcHandle;
        private const int MaxBufferSize = 4194304;

        public byte[] Buffer { get; private set; }

        public int BufferSize => Buffer.Length;

        public IntPtr AddressOfBuffer => m_gcHandle.AddrOfPinnedObject();

        public SingleBuffer(int pBufferSize)
        {
            if (pBufferSize > MaxBufferSize)
                throw new Exception(string.Format("SingleBuffer size too large, asked {0} maximum {1}", pBufferSize,
                    MaxBufferSize));
            Buffer = new byte[pBufferSize];
            m_gcHandle = GCHandle.Alloc(Buffer, GCHandleType.Pinned);
        }

        public void Dispose()
        {
            // Buffer is null after the first call, so repeated Dispose calls do nothing.
            if (Buffer == null) return;
            if (m_gcHandle.IsAllocated) m_gcHandle.Free();
            Buffer = null;
        }
    }
}
