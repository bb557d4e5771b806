/*
 * Computes a weighted edit distance between two strings whose characters all fall in 0..255.
 * Substitution costs come from a 256×256 byte table, and insertion and deletion costs are fixed
 * integers. SetOcrEquivalents rebuilds the table: every cell gets the default cost, the diagonal
 * gets 0, and each pair of distinct characters found in one group string gets the group cost in
 * both directions. Calculate stores both strings in fields so the cost delegates bound in the
 * constructor can index them, then passes only the lengths to the base dynamic program. The table,
 * strings and costs are per-instance state shared by every call on that instance.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.LPR.StringsComparator
{
    public class AnsiOcrEquivalentEditDistance : EditDistance, Interface.IAnsiOcrEquivalentEditDistance
    {
        /// <summary>
        /// Bounds the table size (256 per side), the character codes accepted, and the largest
        /// substitution cost, since costs are stored as bytes.
        /// </summary>
        public const int MaxValue = 255;

        string m_string1;
        string m_string2;
        int m_insertionCost = 1;
        int m_deletionCost = 1;

        /// <summary>
        /// Indexed as [character from string1, character from string2], which makes 65,536 bytes
        /// per instance.
        /// </summary>
        readonly byte[,] m_substitutionCostTable = new byte[MaxValue + 1, MaxValue + 1];

        public AnsiOcrEquivalentEditDistance()
        {
            SubstitutionCost = TableSubstitutionCost;
            InsertionCost = DefaultInsertionCost;
            DeletionCost = DefaultDeletionCost;

            // Until SetOcrEquivalents is called, differing characters cost 1 and equal ones cost
            // 0, so with unit insertion and deletion this is plain Levenshtein distance.
            ClearCostTable(1);
        }

        /// <summary>
        /// Specifies that all characters of each given string are equivalent, with a substitution cost of 0.
        /// Other substitutions, insertions and deletions have a cost of 1.
        /// </summary>
        /// <param name="ocrEquivalents">Array of equal strings.</param>
        public void SetOcrEquivalents(string[] ocrEquivalents)
        {
            SetOcrEquivalents(ocrEquivalents, 1, 0, 1, 1);
        }

        /// <summary>
        /// Specifies that all characters of each given string are equivalent, with the given substitution cost.
        /// </summary>
        /// <param name="ocrEquivalents">Array of equal strings.</param>
        public void SetOcrEquivalents(string[] ocrEquivalents, int defaultSubstitutionCost, int ocrEquivalentSubstitutionCost, int insertionCost, int deletionCost)
        {
            // Only the two substitution costs get an upper bound because they are narrowed to byte
            // below; insertion and deletion costs stay int, so only negative values are rejected.
            if (defaultSubstitutionCost < 0 || defaultSubstitutionCost > MaxValue)
            {
                throw new ArgumentOutOfRangeException("defaultSubstitutionCost", defaultSubstitutionCost, "defaultSubstitutionCost should be between 0 and " + MaxValue);
            }
            if (ocrEquivalentSubstitutionCost < 0 || ocrEquivalentSubstitutionCost > MaxValue)
            {
                throw new ArgumentOutOfRangeException("ocrEquivalentSubstitutionCost", ocrEquivalentSubstitutionCost, "ocrEquivalentSubstitutionCost should be between 0 and " + MaxValue);
            }
            if (insertionCost < 0)
            {
                throw new ArgumentOutOfRangeException("insertionCost", insertionCost, "insertionCost should be greater or equal to 0.");
            }
            if (deletionCost < 0)
            {
                throw new ArgumentOutOfRangeException("deletionCost", deletionCost, "deletionCost should be greater or equal to 0.");
            }

            m_insertionCost = insertionCost;
            m_deletionCost = deletionCost;

            // The reset happens before any group is validated, so an exception from a later group
            // leaves the new defaults plus whichever groups came before it.
            ClearCostTable((byte)defaultSubstitutionCost);

            // A null array keeps the freshly reset table, with every differing pair at the default
            // cost.
            if (ocrEquivalents != null)
            {
                var costByte = (byte)ocrEquivalentSubstitutionCost;
                foreach (var ocrEquivalent in ocrEquivalents)
                {
                    // A null or empty group is rejected, even though a null array is accepted.
                    if (string.IsNullOrEmpty(ocrEquivalent))
                    {
                        throw new ArgumentException("one of the ocrEquivalents string is empty.", "ocrEquivalents");
                    }

                    // Guarantees every character of the group can be used as a table index.
                    CheckStringArgument(ocrEquivalent);

                    // Every pair within one string gets the cost in both directions, so the table
                    // stays symmetric; "abc" sets ab, ac, bc and their reverses. A repeated
                    // character is skipped so its diagonal cell keeps the zero cost of a match.
                    for (var i = 0; i < ocrEquivalent.Length; i++)
                    {
                        var value1 = ocrEquivalent[i];
                        for (var j = i + 1; j < ocrEquivalent.Length; j++)
                        {
                            var value2 = ocrEquivalent[j];
                            if (value1 == value2)
                            {
                                continue;
                            }
                            // Equivalence is not transitive across groups: "ab" and "bc" make a~b
                            // and b~c, but a and c keep the default cost. Overlapping groups
                            // simply overwrite cells with the same cost.
                            m_substitutionCostTable[value1, value2] = costByte;
                            m_substitutionCostTable[value2, value1] = costByte;
                        }
                    }
                }
            }
        }

        public int Calculate(string string1, string string2)
        {
            CheckStringArgument(string1);
            CheckStringArgument(string2);

            m_string1 = string1;
            m_string2 = string2;
            // The base Calculate calls back into TableSubstitutionCost with indexes into the
            // strings just stored.
            return Calculate(string1.Length, string2.Length);
        }

        public int Calculate(string string1, string string2, List<Interface.EditDistanceTraceEntry> trace)
        {
            CheckStringArgument(string1);
            CheckStringArgument(string2);
            if (trace == null) throw new ArgumentNullException("trace");

            m_string1 = string1;
            m_string2 = string2;
            return Calculate(string1.Length, string2.Length, trace);
        }

        /// <summary>
        /// Returns true for an empty string; CheckStringArgument tests for null first because
        /// enumerating null would throw.
        /// </summary>
        public static bool CheckString(string value)
        {
            foreach (var c in value)
            {
                if (c < 0 || c > MaxValue)
                {
                    return false;
                }
            }
            return true;
        }

        private static void CheckStringArgument(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }

            if (!CheckString(value))
            {
                throw new Exception("OcrEquivalentEditDistance cannot be called for strings with characters > " + MaxValue);
            }
        }

        void ClearCostTable(byte substitutionCost)
        {
            for (int i = 0; i < m_substitutionCostTable.GetLength(0); i++)
            {
                for (int j = 0; j < m_substitutionCostTable.GetLength(1); j++)
                {
                    m_substitutionCostTable[i, j] = substitutionCost;
                }

                // The diagonal is zeroed after each row is filled, so identical characters cost
                // nothing whatever the default is.
                m_substitutionCostTable[i, i] = 0;
            }
        }

        int TableSubstitutionCost(int indexInString1, int indexInString2)
        {
            var char1 = m_string1[indexInString1];
            var char2 = m_string2[indexInString2];

            // The char converts implicitly to an int index; Calculate has already checked that it
            // is within 0..255.
            return m_substitutionCostTable[char1, char2];
        }

        int DefaultDeletionCost(int indexInString1)
        {
            return m_deletionCost;
        }

        int DefaultInsertionCost(int indexInString2)
        {
            return m_insertionCost;
        }
    }
}
