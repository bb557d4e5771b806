/*
 * Holds two native WinPcap handles for one capture session, plus the configuration that governs
 * it. The interface capture handle lives in the SafeHandle base field. The dump file handle is
 * kept separately. Each setter refuses to overwrite a non-zero handle, so a handle must be closed
 * first. Closing zeroes the field, which lets a new dump handle be assigned when the capture file
 * changes. Releasing closes the dumper before the capture handle.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace Lantedor.Network.NetworkCapture
{
    public class CaptureHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private IntPtr m_dumperHandle;
        public CaptureConfig Config { get; private set; }

        /// <summary>
        /// CaptureStart is fixed on its first read. With a start of 10:00 and a five-minute
        /// TimeLimit, this stays true until 10:05.
        /// </summary>
        public bool ContinueCapturing { get { return Config.CaptureStart + Config.TimeLimit >= DateTime.Now; } }

        public FileSize CurrentFileSize { get; set; }

        /// <summary>
        /// WinPcap handle responsable to interact with the file capture.
        /// </summary>
        public IntPtr DumperHandle
        {
            get
            {
                return m_dumperHandle;
            }
            set
            {
                // To swap in a new dump file, the caller must call CloseDumperHandle before
                // assigning the next handle.
                if (!m_dumperHandle.Equals(IntPtr.Zero))
                {
                    throw new InvalidOperationException("Cannot set the handle when it's already set. Call CloseDumperHandle first.");
                }
                m_dumperHandle = value;
            }
        }

        /// <summary>
        /// WinPcap handle responsible to interact with the interface capture.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return handle;
            }
            set
            {
                // This writes the SafeHandle base field, so the base class sees the value as the
                // handle it owns.
                if (!handle.Equals(IntPtr.Zero))
                {
                    throw new InvalidOperationException("Cannot set the handle when it's already set. Dispose this object first.");
                }
                handle = value;
            }
        }

        /// <summary>
        /// Both handles start at zero. The base is told it owns the handle.
        /// </summary>
        public CaptureHandle(CaptureConfig config) : this(IntPtr.Zero, IntPtr.Zero)
        {
            Config = config;
        }

        private CaptureHandle(IntPtr handle, IntPtr dumperHandle) : base(true)
        {
            this.handle = handle;
            m_dumperHandle = dumperHandle;
        }

        protected override void Dispose(bool disposing)
        {
            // The close methods zero each field they close. Any release that runs later therefore
            // finds nothing left to close.
            ReleaseHandle();
            base.Dispose(disposing);
        }

        protected override bool ReleaseHandle()
        {
            CloseDumperHandle();
            CloseCaptureHandle();
            // The result is true even though the WinPcap close calls return nothing that is
            // checked here.
            return true;
        }

        internal void CloseCaptureHandle()
        {
            if (!handle.Equals(IntPtr.Zero))
            {
                WinPcap.CloseCapture(handle);
                handle = IntPtr.Zero;
            }
        }

        internal void CloseDumperHandle()
        {
            if (!m_dumperHandle.Equals(IntPtr.Zero))
            {
                WinPcap.CloseDump(m_dumperHandle);
                m_dumperHandle = IntPtr.Zero;
            }
        }
    }
}
