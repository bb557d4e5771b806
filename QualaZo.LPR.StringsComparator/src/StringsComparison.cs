/*
 * Compares two strings using OCR-equivalence-aware edit distances and converts the costs into
 * counts: differences, OCR-equivalent substitutions, common length, and the longest contiguous
 * matching run. Update configures two calculators from the same groups. One weighs each real
 * difference at 255 and each equivalent swap at 1, so both counts can be decoded from a single
 * total. The other makes equivalents free and insertions and deletions cost 1, and feeds the
 * common-length estimate. One lock guards every public method that uses the calculators; C# locks
 * are re-entrant, so Compare can call LongestCommonLength while holding it.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.LPR.StringsComparator
{
    public class StringsComparison : Interface.IStringsComparison
    {
        /// <summary>
        /// The total is 255 × differences + equivalent swaps, so 2 differences and 3 swaps give
        /// 513, decoded as 513 / 255 = 2 and 513 − 510 = 3. The decoding holds only while swaps
        /// stay below 255; insertions and deletions also cost 255, so each counts as one
        /// difference.
        /// </summary>
        const int DefaultSubstitutionCost = AnsiOcrEquivalentEditDistance.MaxValue;
        const int OcrEquivalentSubstitutionCost = 1;
        const int InsertionCost = AnsiOcrEquivalentEditDistance.MaxValue;
        const int DeletionCost = AnsiOcrEquivalentEditDistance.MaxValue;

        string[] m_unicodeOcrEquivalents;

        public StringsComparison()
            : this(null)
        {
        }

        /// <summary>
        /// Field initializers run before the constructor body, so both calculators exist when the
        /// constructor calls Update.
        /// </summary>
        readonly object m_lock = new object();
        readonly Interface.IOcrEquivalentEditDistance m_ocrEquivalentEditDistance = new UnicodeOcrEquivalentEditDistance();
        readonly Interface.IOcrEquivalentEditDistance m_ocrEquivalentEditDistanceWithoutSubstitution = new UnicodeOcrEquivalentEditDistance();

        public StringsComparison(string[] unicodeOcrEquivalents)
        {
            Update(unicodeOcrEquivalents);
        }

        public void Update(string[] unicodeOcrEquivalent)
        {
            lock (m_lock)
            {
                m_unicodeOcrEquivalents = unicodeOcrEquivalent;
                m_ocrEquivalentEditDistance.SetOcrEquivalents(unicodeOcrEquivalent, DefaultSubstitutionCost, OcrEquivalentSubstitutionCost, InsertionCost, DeletionCost);

                // Here a non-equivalent substitution (255) always costs more than a deletion plus
                // an insertion (2); LongestCommonLength relies on this when it turns the result
                // into a shared-character count.
                m_ocrEquivalentEditDistanceWithoutSubstitution.SetOcrEquivalents(unicodeOcrEquivalent, DefaultSubstitutionCost, 0, 1, 1);
            }
        }

        /// <summary>
        /// Computes and returns the numberOfDifferences and numberOfOcr parameters
        /// </summary>
        /// <param name="input1">First string which should be lower case</param>
        /// <param name="input2">Second string which should be lower case</param>
        /// <param name="numberOfDifferences">(out) numberOfDifferences is the minimum number of different chars between two strings</param>
        /// <param name="numberOfOcrEquivalents">(out) numberOfOcr is the number of ocr that are encountered in the strings</param>
        public void Compare(string input1, string input2, out int numberOfDifferences, out int numberOfOcrEquivalents)
        {
            lock (m_lock)
            {
                numberOfDifferences = 0;
                numberOfOcrEquivalents = 0;

                // Equal strings, including two nulls, short-circuit to zero counts without
                // computing a distance.
                if (input1 == input2)
                {
                    return;
                }

                // This overload needs no trace, unlike the private one that also measures
                // contiguous runs.
                var editDistanceValue = m_ocrEquivalentEditDistance.Calculate(input1, input2);

                numberOfDifferences = ParseEditDistanceToNumberOfDifference(editDistanceValue);
                numberOfOcrEquivalents = ParseEditDistanceToNumberOfOcr(editDistanceValue, numberOfDifferences);
            }
        }

        public int LongestCommonLength(string input1, string input2)
        {
            lock (m_lock)
            {
                if(input1 == input2)
                {
                    // Identical strings share every character, so the full length is returned
                    // without a calculation.
                    return input1.Length;
                }

                var trace = new List<Interface.EditDistanceTraceEntry>();
                var editDistanceValue = m_ocrEquivalentEditDistanceWithoutSubstitution.Calculate(input1, input2, trace);
                // Fully qualified because this method has the same name as the static helper
                // class.
                return QualaZo.LPR.StringsComparator.LongestCommonLength.Calculate(input1, input2, editDistanceValue);
            }
        }

        public int MaximumNumberOfContiguousCharacters(string input1, string input2)
        {
            lock (m_lock)
            {
                int numberOfDifferences;
                int numberOfOcrEquivalents;
                int maximumNumberOfContiguousCharacters;
                // The private overload runs inside this lock, so the calculator and the stored
                // groups stay consistent.
                Compare(input1, input2, out numberOfDifferences, out numberOfOcrEquivalents, out maximumNumberOfContiguousCharacters);

                return maximumNumberOfContiguousCharacters;
            }
        }                 
        
        public Interface.StringsComparisonResult Compare(string input1, string input2)
        {
            lock (m_lock)
            {
                int numberOfDifferences;
                int numberOfOcrEquivalents;
                int maximumNumberOfContiguousCharacters;
                Compare(input1, input2, out numberOfDifferences, out numberOfOcrEquivalents, out maximumNumberOfContiguousCharacters);

                // A second distance with different costs, taken under the same lock so both
                // results use the same groups even if Update runs on another thread.
                var longestCommonLength = LongestCommonLength(input1, input2);

                return new Interface.StringsComparisonResult(numberOfDifferences, numberOfOcrEquivalents, longestCommonLength, maximumNumberOfContiguousCharacters);
            }
        }

        public bool ExactMatch(string input1, string input2)
        {
            return input1 == input2;
        }

        public bool ExactMatch(byte[] input1, byte[] input2)
        {
            if (input1.Length != input2.Length)
            {
                return false;
            }

            for (var i = 0; i < input2.Length; i++)
            {
                if (input1[i] != input2[i])
                {
                    return false;
                }
            }

            return true;
        }

        public bool PartialMatch(string input1, string input2)
        {
            return (input1.IndexOf(input2) != -1);
        }

        public bool PartialMatch(byte[] input1, byte[] input2)
        {
            // The loop bound keeps i + j in range; lengths 5 and 2 check start positions 0 through
            // 3.
            for (var i = 0; i <= input1.Length - input2.Length; i++)
            {
                if (input1[i] == input2[0])
                {
                    int j;
                    for (j = 1; j < input2.Length; j++)
                    {
                        if (input1[i + j] != input2[j])
                        {
                            break;
                        }
                    }

                    // j reaches input2.Length only when the inner loop did not break, which means
                    // every byte matched.
                    if (j >= input2.Length)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Callers hold the lock; this overload produces all three counts from one traced
        /// calculation.
        /// </summary>
        void Compare(string input1, string input2, out int numberOfDifferences, out int numberOfOcrEquivalents, out int maxNumberOfContiguousCharacters)
        {
            maxNumberOfContiguousCharacters = 0;
            numberOfDifferences = 0;
            numberOfOcrEquivalents = 0;

            if (input1 == input2)
            {
                maxNumberOfContiguousCharacters = input1.Length;
                return;
            }

            var trace = new List<Interface.EditDistanceTraceEntry>();
            var editDistanceValue = m_ocrEquivalentEditDistance.Calculate(input1, input2, trace);
            // Uses the same groups the calculator was configured with, so run counting and cost
            // weighting agree on what is equivalent.
            maxNumberOfContiguousCharacters = MaxNumberOfContiguousCharacters.Calculate(input1, input2, trace, m_unicodeOcrEquivalents);

            numberOfDifferences = ParseEditDistanceToNumberOfDifference(editDistanceValue);
            numberOfOcrEquivalents = ParseEditDistanceToNumberOfOcr(editDistanceValue, numberOfDifferences);
        }

        static int ParseEditDistanceToNumberOfDifference(int editDistance)
        {
            // Integer division drops the remainder, which is the equivalent-swap count recovered
            // by the next method.
            return editDistance / DefaultSubstitutionCost;
        }

        static int ParseEditDistanceToNumberOfOcr(int editDistance, int numberOfDifferences)
        {
            return editDistance - (DefaultSubstitutionCost * numberOfDifferences);
        }
    }
}
