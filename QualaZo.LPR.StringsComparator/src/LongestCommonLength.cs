/*
 * Turns a count of insertions and deletions into a common-subsequence length using integer
 * division, for example (5 + 4 − 3) / 2 = 3.
 */
namespace QualaZo.LPR.StringsComparator
{
    static class LongestCommonLength
    {
        public static int Calculate(string input1, string input2, int numberOfDifferences)
        {
            return (input1.Length + input2.Length - numberOfDifferences)/2;
        }
    }
}
