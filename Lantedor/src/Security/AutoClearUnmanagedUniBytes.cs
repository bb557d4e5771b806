using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lantedor.Security
{
    /// <summary>
    /// This struct is an unassigned block of utf16 bytes that will be cleared when disposed.
    /// </summary>
    public struct AutoClearUnmanagedUniBytes : IDisposable
    {
        private readonly IntPtr m_unsafeBytes;

        /// <summary>
        /// Gets the pointer of the raw data reference.
        /// </summary>
        public IntPtr Data => m_unsafeBytes;

        /// <summary>
        /// Converts an AutoClearUnmanagedUniBytes instance into an IntPtr.
        /// </summary>
        public static implicit operator IntPtr (AutoClearUnmanagedUniBytes obj) { return obj.Data; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearUnmanagedUniBytes"/> struct.
        /// </summary>
        public AutoClearUnmanagedUniBytes(IntPtr unsafeBytes)
        {
            m_unsafeBytes = unsafeBytes;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoClearUnmanagedUniBytes"/> struct.
        /// </summary>
        public AutoClearUnmanagedUniBytes(SecureString str) : this((str != null) ? Marshal.SecureStringToGlobalAllocUnicode(str) : IntPtr.Zero)
        {
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Marshal.ZeroFreeGlobalAllocUnicode(m_unsafeBytes);
        }
    }
}
