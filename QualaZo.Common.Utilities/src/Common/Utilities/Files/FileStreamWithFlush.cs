using System.IO;

namespace QualaZo.Common.Utilities.Files
{
    /// <summary>
    /// A file stream that, when it is closed after writing, flushes its data through to the disk
    /// (not only to the operating system's cache), so that a file saved just before a power cut
    /// is complete.
    /// </summary>
    public class FileStreamWithFlush : FileStream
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

        public static Stream CreateForWriteNew(string path)
        {
            return new FileStreamWithFlush(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }

        public static Stream CreateForAppend(string path)
        {
            // Opened at its end (created if absent); unlike FileMode.Append, callers may still seek back.
            var stream = new FileStreamWithFlush(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            stream.Seek(0, SeekOrigin.End);
            return stream;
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
