namespace Lantedor.Diagnostics.Dump
{
    /// <summary>
    /// Placeholder kept for the zip library used when compressing dumps.
    /// </summary>
    internal static class IonicZipReference
    {
        public static object KeepReference()
        {
            return null;
        }
    }
}
