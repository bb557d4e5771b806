namespace Lantedor.Sharp.Firmware
{
    /// <summary>
    ///     Interface to log output to a stream
    /// </summary>
    public interface ILogStream
    {
        /// <summary>
        ///     Writes a message to the stream
        /// </summary>
        /// <param name="message">message to write</param>
        void WriteLine(string message);
    }
}
