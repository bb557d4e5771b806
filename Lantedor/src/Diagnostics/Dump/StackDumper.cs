namespace Lantedor.Diagnostics.Dump
{
    /// <summary>
    /// Stack dumper; currently returns an empty result.
    /// </summary>
    public class StackDumper
    {
        public static string Dump()
        {
            return string.Empty;
        }
    }
}
