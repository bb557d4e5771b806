namespace QualaZo.LPR.StringsComparator.Interface
{
    using System.Collections.Generic;

    /// <summary>
    /// Objects that allows tallying the edit distance between two strings.
    /// This implementation, compared to traditional edit distance,
    /// will consider characters to have a costh lower than the
    /// traditional substitution cost. See function.
    /// </summary>
    public interface IDefaultEditDistance
    {
        /// <summary>
        /// Gets/Sets the function to use when computing the edit distance
        /// so as to give the cost of a substitution.
        /// </summary>
        SubstitutionCostDelegate SubstitutionCost { get; set; }

        /// <summary>
        /// Gets/Sets the function use to when computing the edit distance
        /// so as to give the cost of an insertion.
        /// </summary>
        InsertionCostDelegate InsertionCost { get; set; }

        /// <summary>
        /// Gets/Sets the function use to when computing the edit distance
        /// so as to give the cost of a deletion.
        /// </summary>
        DeletionCostDelegate DeletionCost { get; set; }

        /// <summary>
        /// Calculate the edit distance between two strings.
        /// </summary>
        /// <param name="string1">First string.</param>
        /// <param name="string2">Second string.</param>
        /// <returns>Minimum cost to transform string1 into string2.</returns>
        int Calculate(string string1, string string2);

        /// <summary>
        /// Calculate edit distance between two strings and trace.
        /// </summary>
        /// <param name="string1">First string.</param>
        /// <param name="string2">Second string.</param>
        /// <param name="trace">List of substitution/insertion/deletion to go from string1 to string2.</param>
        /// <returns>Minimum cost to transform string1 into string2.</returns>
        int Calculate(string string1, string string2, List<EditDistanceTraceEntry> trace);
    }
}
