/*
 * A size in bytes that prints itself in the nearest unit (bytes, KB, MB, GB, TB).
 */
using System.Globalization;

namespace Lantedor
{
    public struct FileSize
    {
        private static readonly string[] s_units = { "bytes", "KB", "MB", "GB", "TB" };

        public long Bytes { get; private set; }

        public FileSize(long bytes)
            : this()
        {
            Bytes = bytes;
        }

        public override string ToString()
        {
            double size = Bytes;
            var unit = 0;
            while (System.Math.Abs(size) >= 1024 && unit < s_units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return unit == 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1}", Bytes, s_units[0])
                : string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", size, s_units[unit]);
        }
    }
}
