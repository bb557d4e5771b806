namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Interface for edit distance calculation. This interface allows calculating
    /// the edit distance between two strings. It does not include the cost
    /// of substitutions, insertions, deletions. This has to be done via a derived class.
    /// </summary>
    public interface IEditDistance
    {
        /// <summary>
        /// Calculate the edit distance between two strings and keep track of the operations.
        /// </summary>
        /// <param name="string1Length">Length of string1.</param>
        /// <param name="string2Length">Length of string2.</param>
        /// <param name="trace">Trace of the operations performed.</param>
        /// <returns>Edit distance.</returns>
        int Calculate(int string1Length, int string2Length, System.Collections.Generic.List<EditDistanceTraceEntry> trace);
    }
}
