using System.IO;

namespace QualaZo.Common.Utilities.Files
{
    /// <summary>
    /// A StreamWriter (UTF-8) whose file is flushed to the disk when it is disposed.
    /// </summary>
    public class StreamWriterWithFlush : StreamWriter
    {
        public StreamWriterWithFlush(string path, bool append = false)
            : base(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && BaseStream != null)
            {
                Flush();
                ((FileStream)BaseStream).Flush(true);
            }
            base.Dispose(disposing);
        }
    }
}
