namespace Lantedor.Updater.Shared.ZipManager
{
    /// <summary>
    /// Supports values for Compression Method. Currently our Zip only supports Stored/Deflated.
    /// </summary>
    public enum CompressionMethod : int
    {
        /// <summary>
        /// Store (No compression)
        /// </summary>
        Stored = 0,
        /// <summary>
        /// Deflated 
        /// </summary>
        Deflated = 8,
        /// <summary>
        /// Deflated64
        /// </summary>
        Deflate64 = 9,
        /// <summary>
        /// BZip2
        /// </summary>
        BZip2 = 11,
        /// <summary>
        /// WinZip AES
        /// </summary>
        WinZipAes = 99
    }
}
