namespace Lantedor.Updater.Shared.ZipManager.Checksums
{
    /// <summary>
    /// Represents an Checksum
    /// </summary>
    public interface IChecksum
    {
        /// <summary>
        /// Value of checksum
        /// </summary>
        long Value { get; }
        /// <summary>
        /// Resents the checksum value
        /// </summary>
        void Reset();
        /// <summary>
        /// Updates the checksum with the byte  b.
        /// </summary>
        /// <param name="bval"></param>
        void Update(int bval);
        /// <summary>
        /// Updates the checksum with the bytes in buffer.
        /// </summary>
        /// <param name="buffer"></param>
        void Update(byte[] buffer);
        /// <summary>
        /// Adds the first len bytes in the buffer buf, starting at offset off, to the current checksum. 
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="off"></param>
        /// <param name="len"></param>
        void Update(byte[] buf, int off, int len);
    }
}
