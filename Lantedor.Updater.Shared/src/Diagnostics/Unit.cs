/*
 * Formats a byte count as short text with a 1024-based unit suffix, so 1536 becomes 1.5k.
 */
namespace Lantedor.Updater.Shared.Diagnostics
{
    public static class Unit
    {
        #region Public Methods

        public static string ToShortFileSize(long size)
        {
            int order = 0;
            string[] units = { string.Empty, "k", "M", "G" };

            var temp = (double)size;
            while (temp >= 1024)
            {
                temp = temp / 1024;
                order++;
            }

            // At 1024^4 bytes or more, order passes the last unit, so the raw size is printed
            // without a suffix.
            return string.Format("{0:#,0.##}{1}", order >= units.Length ? size : temp, order >= units.Length ? units[0] : units[order]);
        }
        #endregion Public Methods
    }
}
