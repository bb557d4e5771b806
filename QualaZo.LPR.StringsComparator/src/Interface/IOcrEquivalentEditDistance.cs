namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Interface to an edit distance calculation that considers
    /// certain characters to be equivalent.
    /// </summary>
    public interface IOcrEquivalentEditDistance : IDefaultEditDistance
    {
        /// <summary>
        /// Set or update the system whereby some characters are 'equal'.
        /// Characters that appear in a same string in the array will
        /// be considered equal when computing the edit distance. Remaining will still cost the default costs.
        /// </summary>
        /// <param name="ocrEquivalents">Array of strings of 'equivalent' characters.</param>
        void SetOcrEquivalents(string[] ocrEquivalents);

        /// <summary>
        /// Set or update the system whereby some characters are 'equal'.
        /// Characters that appear in a same string in the array will
        /// be considered equal when computing the edit distance.
        /// </summary>
        /// <param name="ocrEquivalents">Array of strings of 'equivalent' characters.</param>
        /// <param name="insertionCost">Cost attributed to an insertion. Must be greater or equal to 0.</param>
        /// <param name="deletionCost">Cost attributed to a deletion. Must be greater or equal to 0.</param>
        /// <param name="defaultSubstitutionCost">Default cost of a substitution. Must be between
        /// 0 and 255.</param>
        /// <param name="ocrEquivalentSubstitutionCost">Cost attributed to a substitution between
        /// two characters that are considered equivalent in this context. This value should generally
        /// be lower than defaultSubstitutionCost. Must be between 0 and 255.</param>
        void SetOcrEquivalents(string[] ocrEquivalents,
                               int defaultSubstitutionCost,
                               int ocrEquivalentSubstitutionCost,
                               int insertionCost,
                               int deletionCost);
    }
}
