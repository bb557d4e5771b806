namespace QualaZo.LPR.StringsComparator.Interface
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Enumeration representing the quality of the match between OCR result and actual text (when actual information is available).
    /// </summary>
    [Guid("D072E3B7-1A8D-4C01-B7C7-EE672C0BC7E2")]
    public enum Quality
    {
        /// <summary>
        /// Characters match.
        /// </summary>
        Perfect,
        /// <summary>
        /// N-1 characters matched.
        /// </summary>
        NMinusOne,
        /// <summary>
        /// N-2 characters matched.
        /// </summary>
        NMinusTwo,
        /// <summary>
        /// Less than N-2 character matched.
        /// </summary>
        Bad
    }

    /// <summary>
    /// An object for comparing a string from alphanumeric recognition (ANR) to another
    /// string generally from the transmission layer. It provides the language (not COM) API
    /// of the String comparison library.
    /// </summary>
    [Guid("696D46F9-F653-414D-98CC-D67452C841C7")]
    public interface IStringsComparison
    {
        /// <summary>
        /// Update the library 'OCR equivalents'.
        /// </summary>
        /// <param name="unicodeOcrEquivalents">Array of unicode character string where
        /// characters within the same string are considered equal. When calculating edit distance
        /// between two strings, all character substitutions of all the characters within
        /// one of these strings to another will cost less than a regular string.</param>
        void Update(string[] unicodeOcrEquivalents);

        /// <summary>
        /// Compare two strings and return the number of differences
        /// and the number of OCR equivalent matches.
        /// </summary>
        /// <param name="input1">First Input.</param>
        /// <param name="input2">Second Input.</param>
        /// <param name="numberOfDifferences">Number of differences that would need
        /// to be corrected.</param>
        /// <param name="numberOfOcrEquivalents">Number of differences that are IN the
        /// OCR equivalent set.</param>
        void Compare(string input1, string input2, out int numberOfDifferences, out int numberOfOcrEquivalents);

        /// <summary>
        /// Longest number of contiguous characters between input1 and input2.
        /// </summary>
        /// <param name="input1">First Input.</param>
        /// <param name="input2">Second Input.</param>
        /// <returns>Maximum length observed of contiguous matches.</returns>
        int LongestCommonLength(string input1, string input2);

        /// <summary>
        /// Get the maximum number of contiguous characters between input1 and input2.
        /// This method ignores OCR equivalent characters and edit distance costs and returns a number
        /// given a weighted set of requirements. Because the number is weighted, this
        /// method can get biased in some cases, therefore the other methods should be favored
        /// when using an OCR equivalent edit distance situation.
        /// </summary>
        /// <param name="input1">First Input.</param>
        /// <param name="input2">Second Input.</param>
        /// <returns>Maximum length observed of contiguous matches.</returns>
        int MaximumNumberOfContiguousCharacters(string input1, string input2);

        /// <summary>
        /// Strings comparison result object.
        /// </summary>
        /// <param name="input1">First string.</param>
        /// <param name="input2">Second string.</param>
        /// <returns>Strings comparison result object.</returns>
        StringsComparisonResult Compare(string input1, string input2);

        /// <summary>
        /// Indicates whether there is an exact match between two strings.
        /// </summary>
        /// <param name="input1">First string.</param>
        /// <param name="input2">Second string.</param>
        /// <returns>True if exact match, false if not.</returns>
        bool ExactMatch(string input1, string input2);

        /// <summary>
        /// Indicates whether there is an exact match between two strings.
        /// </summary>
        /// <param name="input1">First UTF8 encoded byte string.</param>
        /// <param name="input2">Second UTF8 encoded byte string.</param>
        /// <returns>True if exact match, false if not.</returns>
        bool ExactMatch(byte[] input1, byte[] input2);

        /// <summary>
        /// Indicates whether there is a partial match between two strings.
        /// </summary>
        /// <param name="input1">First string.</param>
        /// <param name="input2">Second string.</param>
        /// <returns>True if partial match, false if not.</returns>
        bool PartialMatch(string input1, string input2);

        /// <summary>
        /// Indicates whether there is a partial match between two strings.
        /// </summary>
        /// <param name="input1">First UTF8 encoded byte string.</param>
        /// <param name="input2">Second UTF8 encoded byte string.</param>
        /// <returns>True if partial match, false if not.</returns>
        bool PartialMatch(byte[] input1, byte[] input2);
    }
}
