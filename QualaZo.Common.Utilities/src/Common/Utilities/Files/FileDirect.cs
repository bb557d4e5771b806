using System.IO;
using System.Text;

namespace QualaZo.Common.Utilities.Files
{
    /// <summary>
    /// File writes that reach the disk before returning (written through and flushed), so that a
    /// power loss right after the call does not leave a truncated file.
    /// </summary>
    public static class FileDirect
    {
        public static void WriteAllText(string path, string contents)
        {
            var bytes = new UTF8Encoding(false).GetBytes(contents ?? string.Empty);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
    }
}
