namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Results of a string comparison.
    /// </summary>
    public struct StringsComparisonResult
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="numberOfDifferences">Number of differences observed.</param>
        /// <param name="numberOfOcrEquivalents">Number of OCR character mismatches observed.</param>
        /// <param name="longestCommonLength">Longest common length observed.</param>
        /// <param name="maxNumberOfContiguousCharacters">Maximum number of contiguous
        /// accepted character matches.</param>
        public StringsComparisonResult(int numberOfDifferences,
            int numberOfOcrEquivalents,
            int longestCommonLength,
            int maxNumberOfContiguousCharacters)
        {
            // Fields are readonly, so a result is fixed once built and every value comes from the
            // arguments.
            NumberOfDifferences = numberOfDifferences;
            NumberOfOcrEquivalents = numberOfOcrEquivalents;
            LongestCommonLength = longestCommonLength;
            MaxNumberOfContiguousCharacters = maxNumberOfContiguousCharacters;
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="numberOfDifferences">Number of differences observed.</param>
        /// <param name="numberOfOcrEquivalents">Number of OCR character mismatches observed.</param>
        /// <param name="longestCommonLength">Longest common length observed.</param>
        public StringsComparisonResult(int numberOfDifferences,
            int numberOfOcrEquivalents,
            int longestCommonLength)
            : this(numberOfDifferences, numberOfOcrEquivalents, longestCommonLength, -1) { }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="numberOfDifferences">Number of differences observed.</param>
        /// <param name="numberOfOcrEquivalents">Number of OCR character mismatches observed.</param>
        public StringsComparisonResult(int numberOfDifferences,
            int numberOfOcrEquivalents)
            : this(numberOfDifferences, numberOfOcrEquivalents, -1, -1) { }

        /// <summary>
        /// Number of differences observed.
        /// </summary>
        public readonly int NumberOfDifferences;

        /// <summary>
        /// Number of OCR character mismatches observed.
        /// </summary>
        public readonly int NumberOfOcrEquivalents;

        /// <summary>
        /// Longest common length observed.
        /// </summary>
        public readonly int LongestCommonLength;

        /// <summary>
        /// Maximum number of contiguous accepted character matches.
        /// </summary>
        public readonly int MaxNumberOfContiguousCharacters;
    }
}
