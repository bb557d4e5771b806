using System;
using System.Collections.Generic;

namespace QualaZo.LPR.StringsComparator
{
    /// <summary>
    /// The goal of this class is to provide an order (by indexA) to the list of string as close from the reference list of string "readsB" as possible.
    /// Comparaison between the reference list and the other list is done using the edit distance and substitution/deletion/insertion costs.
    /// A predefined list of character can be used to define correspondance between character.
    /// </summary>
    public class StringSequenceAligner
    {
        readonly IList<string> m_readsA;
        readonly IList<string> m_readsB;
        readonly Interface.IDefaultEditDistance m_editDistance;
        readonly bool m_allowSubstitutions;
        readonly int m_defaultSubstitutionCostForOneCharacter;
        readonly int m_insertionAndDeletionCostForOneCharacter;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="readsA">The list of string to be ordered. Should not contain null elements.</param>
        /// <param name="readsB">The reference list of string. Should not contain null elements.</param>
        /// <param name="ocrEquivalents"></param>
        /// <param name="allowSubstitutions">If no subtitution is allowed, the computation will be faster.</param>
        public StringSequenceAligner(IList<string> readsA, IList<string> readsB, string[] ocrEquivalents, bool allowSubstitutions)
        {
            m_readsA = readsA;
            m_readsB = readsB;
            m_allowSubstitutions = allowSubstitutions;

            // The table based distance is used only when every non-empty read in both lists has
            // characters up to 255; otherwise plain unit costs apply.
            if (CanUseOcrEquivalent(readsA) && CanUseOcrEquivalent(readsB))
            {
                // A unit cost of 4 against 1 for an equivalent lets a confused character count as
                // a quarter of a real difference.
                m_defaultSubstitutionCostForOneCharacter = 4;
                m_insertionAndDeletionCostForOneCharacter = 4;

                var editDistance = new AnsiOcrEquivalentEditDistance();
                editDistance.SetOcrEquivalents(ocrEquivalents, m_defaultSubstitutionCostForOneCharacter, 1, m_insertionAndDeletionCostForOneCharacter, m_insertionAndDeletionCostForOneCharacter);
                m_editDistance = editDistance;
            }
            else
            {
                m_defaultSubstitutionCostForOneCharacter = 1;
                m_insertionAndDeletionCostForOneCharacter = 1;
                m_editDistance = new DefaultEditDistance();
            }
        }

        /// <summary>
        /// Calculates and provides an order (by indexA) to the list of string as close from the reference list of string "readsB" as possible.
        /// </summary>
        /// <returns>List of indexes. Each item is a couple of indexes (A,B) indicating that a element of readsA have been associated with an element of readsB.</returns>
        public IEnumerable<Interface.EditDistanceTraceEntry> Calculate()
        {
            var trace = new List<Interface.EditDistanceTraceEntry>();
            // Reads in A are aligned to B as sequences; an extra read and a missing plate each
            // cost 37, so two reads are paired only when their substitution cost is at most 74,
            // the cost of dropping one and adding the other.
            EditDistance.Distance(m_readsA.Count, m_readsB.Count, SubstitutionCost, ExtraReadCost, MissingPlateCost, trace, null);
            return trace;
        }

        /// <summary>
        /// Calculates and provides an order (by indexA) to the list of string as close from the reference list of string "readsB" as possible.
        /// </summary>
        /// <param name="readsA">The list of string to be ordered. Should not contain null elements.</param>
        /// <param name="readsB">The reference list of string. Should not contain null elements.</param>
        /// <param name="ocrEquivalents">ocrEquivalents.</param>
        /// <param name="allowSubstitutions">If no subtitution is allowed, the computation will be faster.</param>
        /// <returns>List of indexes. Each item is a couple of indexes (A,B) indicating that a element of readsA have been associated with an element of readsB.</returns>
        public static IEnumerable<Interface.EditDistanceTraceEntry> Calculate(IList<string> readsA, IList<string> readsB, string[] ocrEquivalents, bool allowSubstitutions)
        {
            var sequenceAligner = new StringSequenceAligner(readsA, readsB, ocrEquivalents, allowSubstitutions);
            return sequenceAligner.Calculate();
        }

        int SubstitutionCost(int indexA, int indexB)
        {
            var stringA = m_readsA[indexA];
            var stringB = m_readsB[indexB];
            var isAEmpty = string.IsNullOrEmpty(stringA);
            var isBEmpty = string.IsNullOrEmpty(stringB);
            // Null and empty reads are treated as the same and pair for free.
            if (stringA == stringB || (isAEmpty && isBEmpty))
            {
                return 0;
            }
            // Substitution between two reads that both have text then costs 1000, more than
            // dropping one and adding the other at 74 combined, so only equal reads or those with
            // an empty side are paired.
            if (!m_allowSubstitutions && !isAEmpty && !isBEmpty)
            {
                // as a high cost value for substituting a read with another can drastically reduce processing performance, this value should be kept low
                return 1000;
            }
            
            var editDistance = m_editDistance.Calculate(stringA, stringB);

            var longest = Math.Max(stringA.Length, stringB.Length);
            var shortest = Math.Min(stringA.Length, stringB.Length);
            // Keeps the division below from dividing by zero when a read is empty.
            if (shortest <= 0)
                shortest = 1;

            // Assumes the length difference is spent on insertions or deletions, and what remains
            // of the distance on substitutions.
            var insertionAndDeletion = Math.Abs(stringA.Length - stringB.Length) * m_insertionAndDeletionCostForOneCharacter;
            // Permutation represents the amount of letter that were changed
            var permutation = editDistance - insertionAndDeletion;
            if (permutation < 0)
                permutation = 0;

            // Return a value that is no longer dependent of the length of the strings
            // For example, the "small" substitution cost of changing 1 character (on 8 || 9)
            // should be equivalent to the "large" substitution cost of changing 2 characters (on 7 || 8)
            return ((100 * permutation) / (shortest * m_defaultSubstitutionCostForOneCharacter)) + ((100 * insertionAndDeletion) / (longest * m_insertionAndDeletionCostForOneCharacter));
        }

        static int MissingPlateCost(int indexA)
        {
            return 37;
        }

        static int ExtraReadCost(int indexB)
        {
            return 37;
        }

        static bool CanUseOcrEquivalent(IEnumerable<string> reads)
        {
            foreach (var read in reads)
            {
                if (!(string.IsNullOrEmpty(read)) && !AnsiOcrEquivalentEditDistance.CheckString(read))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
