/*
 * Shared format strings: a timestamp with milliseconds and a literal Z, and a time of day with
 * milliseconds.
 */
namespace Lantedor.UnitSimulator.Common
{
    public static class DateTimeHelpers
    {
        public const string DaldeNiaDateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        public static string AccurateTimeFormat { get { return "HH:mm:ss:fff"; } }
    }
}
