namespace QualaZo.Tools.Cuistot.Common.Helpers
{
    using System;

    public static class StringHelpers
    {
        /// <summary>
        ///     Formats the value and truncates it.
        /// </summary>
        /// <param name="value">The value to format and truncate.</param>
        /// <param name="maxLength">The maximum length.</param>
        /// <returns>The quoted value, with a notice when it has been truncated.</returns>
        public static string FormatAndTruncate(this string value, int maxLength = 50)
        {
            if (value == null)
            {
                return "<NULL>";
            }

            if (string.IsNullOrEmpty(value))
            {
                return "<EMPTY>";
            }

            string replaced = value.Replace('\r', ' ').Replace('\n', ' ');
            string truncated = replaced.Substring(0, Math.Min(replaced.Length, maxLength));

            if (replaced.Length <= maxLength)
            {
                return $"'{truncated}'";
            }

            return $"'{truncated}...' (Value has been truncated to {maxLength} chars.)";
        }
    }
}
