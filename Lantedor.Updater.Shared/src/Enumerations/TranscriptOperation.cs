namespace Lantedor.Updater.Shared.Enumerations
{
    /// <summary>
    /// Describe the kinds of operations that can occur on a transcript
    /// </summary>
    public enum TranscriptOperation
    {
        /// <summary>
        /// The transcript was updated
        /// </summary>
        Updated = 0x00,
        /// <summary>
        /// The transcript was added
        /// </summary>
        Added
    }
}
