using System.IO;

namespace EvoInterfaceControl.Utilities
{
    /// <summary>
    /// A file stream that, when it is closed after writing, flushes its data through to the disk
    /// (not only to the operating system's cache), so that a file saved just before a power cut
    /// is complete.
    /// </summary>
    internal class FileStreamWithFlush : FileStream
    {
        private FileStreamWithFlush(string path, FileMode mode, FileAccess access, FileShare share)
            : base(path, mode, access, share)
        {
        }

        public static Stream CreateForRead(string path)
        {
            return new FileStreamWithFlush(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public static Stream CreateForWrite(string path)
        {
            return new FileStreamWithFlush(path, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CanWrite)
            {
                Flush(true);
            }
            base.Dispose(disposing);
        }
    }
}
