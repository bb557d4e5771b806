namespace QualaZo.LPR.StringsComparator
{
    using System;
    using System.Collections.Generic;
    using QualaZo.LPR.StringsComparator.Interface;

    /// <summary>
    /// Implementation of the edit distance computation. This implementation will consider
    /// unicode characters given as OCR equivalents will cost less to substitute to one another.
    /// </summary>
    public class UnicodeOcrEquivalentEditDistance : EditDistance, IOcrEquivalentEditDistance
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public UnicodeOcrEquivalentEditDistance()
        {
            // The cost delegates read the fields set by SetOcrEquivalents at call time, so later
            // calls change costs without reassigning the delegates.
            SubstitutionCost = SubstitutionCostConsideringOcrEquivalent;
            InsertionCost = DefaultInsertionCost;
            DeletionCost = DefaultDeletionCost;
            // Starts empty so substitutions cost the default until equivalents are set; unset
            // costs stay at 1 each.
            m_ocrEquivalents = new Dictionary<char, char>();
        }
        
        /// <summary>
        /// Set or update the system of OCR equivalent characters.
        /// </summary>
        /// <param name="ocrEquivalents">Array of string 'equivalents'. If more than one character
        /// appears in a same string, when computing the edit distance they will be considered equal.</param>
        public void SetOcrEquivalents(string[] ocrEquivalents)
        {
            // Equivalent characters substitute for free here, while every other edit costs 1; all
            // costs are reset, not only the equivalents.
            SetOcrEquivalents(ocrEquivalents, 1, 0, 1, 1);
        }

        /// <summary>
        /// Set or update the system of OCR equivalent characters and the edit costs.
        /// </summary>
        /// <param name="ocrEquivalents">Array of string 'equivalents'. If more than one character
        /// appears in a same string, when computing the edit distance they will be considered equal.</param>
        /// <param name="insertionCost">Cost attributed to an insertion. Must be greater or equal to 0.</param>
        /// <param name="deletionCost">Cost attributed to a deletion. Must be greater or equal to 0.</param>
        /// <param name="defaultSubstitutionCost">Default cost of a substitution. Must be between
        /// 0 and 255.</param>
        /// <param name="ocrEquivalentSubstitutionCost">Cost attributed to a substitution between
        /// two characters that are considered equivalent in this context. This value should generally
        /// be lower than defaultSubstitutionCost. Must be between 0 and 255.</param>
        public void SetOcrEquivalents(
            string[] ocrEquivalents,
            int defaultSubstitutionCost,
            int ocrEquivalentSubstitutionCost,
            int insertionCost,
            int deletionCost)
        {
            // Substitution costs are capped at byte.MaxValue, while insertion and deletion costs
            // have no upper bound.
            if (defaultSubstitutionCost < 0 || defaultSubstitutionCost > byte.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    "defaultSubstitutionCost",
                    defaultSubstitutionCost,
                    "defaultSubstitutionCost should be between 0 and " + byte.MaxValue);
            }
            if (ocrEquivalentSubstitutionCost < 0 || ocrEquivalentSubstitutionCost > byte.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    "ocrEquivalentSubstitutionCost",
                    ocrEquivalentSubstitutionCost,
                    "ocrEquivalentSubstitutionCost should be between 0 and " + byte.MaxValue);
            }
            if (insertionCost < 0)
            {
                throw new ArgumentOutOfRangeException(
                    "insertionCost",
                    insertionCost,
                    "insertionCost should be greater or equal to 0.");
            }
            if (deletionCost < 0)
            {
                throw new ArgumentOutOfRangeException(
                    "deletionCost",
                    deletionCost,
                    "deletionCost should be greater or equal to 0.");
            }

            Dictionary<char, char> newOcrEquivalents =
                ocrEquivalents != null ? ConvertToDictionary(ocrEquivalents) : null;

            // Costs are stored only after every check passes, so a rejected call leaves the
            // previous costs in place.
            m_insertionCost = insertionCost;
            m_deletionCost = deletionCost;
            m_defaultSubstitutionCost = defaultSubstitutionCost;
            m_ocrEquivalentSubstitutionCost = ocrEquivalentSubstitutionCost;
            
            if (ocrEquivalents != null)
            {
                // A duplicate character throws inside ConvertToDictionary before any field is
                // assigned, so the previous equivalents and costs survive a failed call.
                m_ocrEquivalents = newOcrEquivalents;
            }
            else
            {
                // A null array clears the equivalents, so every unequal pair then costs the
                // default substitution.
                m_ocrEquivalents.Clear();
            }
        }

        /// <summary>
        /// Calculate the edit distance between two strings.
        /// </summary>
        /// <param name="string1">First string.</param>
        /// <param name="string2">Second string.</param>
        /// <returns>Minimum cost to transform string1 into string2.</returns>
        public int Calculate(string string1, string string2)
        {
            // The strings are kept in fields because the cost delegates receive only indexes; this
            // makes one instance unsafe to share between concurrent calls.
            m_string1 = string1;
            m_string2 = string2;
            // A null string throws NullReferenceException here, not ArgumentNullException.
            return Calculate(string1.Length, string2.Length);
        }

        /// <summary>
        /// Calculate edit distance between two strings and trace.
        /// </summary>
        /// <param name="string1">First string.</param>
        /// <param name="string2">Second string.</param>
        /// <param name="trace">List of substitution/insertion/deletion to go from string1 to string2.</param>
        /// <returns>Minimum cost to transform string1 into string2.</returns>
        public int Calculate(string string1, string string2, List<EditDistanceTraceEntry> trace)
        {
            // Only the trace is checked for null; the strings are not.
            if (trace == null)
            {
                throw new ArgumentNullException("trace");
            }

            m_string1 = string1;
            m_string2 = string2;
            return Calculate(string1.Length, string2.Length, trace);
        }
        
        /// <summary>
        /// Convert the array of strings into a dictionary whose key is a character and whose value
        /// is another character. Any characters present in the same string are considered equivalent.
        /// </summary>
        /// <param name="ocrEquivalents">Array of string 'equivalent'.</param>
        /// <returns>Dictionary.</returns>
        public static Dictionary<char, char> ConvertToDictionary(string[] ocrEquivalents)
        {
            Dictionary<char, char> ocrEquivalentsDictionary = new Dictionary<char, char>();
            // A null array throws here; an empty array gives an empty dictionary.
            foreach (string equivalentCharacters in ocrEquivalents)
            {
                string s = equivalentCharacters;
                // An empty string in the array adds nothing and is skipped.
                for (int j = 0; j < s.Length; j++)
                {
                    char c = s[j];
                    // A character may belong to only one group, otherwise the mapping would depend
                    // on group order; a repeat within one string throws as well.
                    if (ocrEquivalentsDictionary.ContainsKey(c))
                    {
                        throw new Exception(string.Format(
                            "Duplicate character {0} in Ocr Equivalent", c));
                    }

                    // Each character maps to the first character of its group, so two characters
                    // are equivalent exactly when they share that representative. For example
                    // "0OD" maps '0', 'O' and 'D' all to '0'.
                    ocrEquivalentsDictionary.Add(c, equivalentCharacters[0]);
                }
            }

            return ocrEquivalentsDictionary;
        }

        /// <summary>
        /// Calculation of the cost of substitution when taking in account ocr equivalent.
        /// </summary>
        /// <param name="indexInString1">Index position in the first string.</param>
        /// <param name="indexInString2">Index position in the second string.</param>
        /// <returns>Cost of substituting the character at indexInString1 by the one at indexInString2.</returns>
        private int SubstitutionCostConsideringOcrEquivalent(int indexInString1, int indexInString2)
        {
            char c1 = m_string1[indexInString1];
            char c2 = m_string2[indexInString2];

            // Identical characters cost nothing whether or not they belong to a group.
            if (c1 == c2)
            {
                return 0;
            }

            // The out parameter replaces c1 with its group representative; a character with no
            // group falls back to the default cost.
            if (!m_ocrEquivalents.TryGetValue(c1, out c1))
            {
                return m_defaultSubstitutionCost;
            }

            if (!m_ocrEquivalents.TryGetValue(c2, out c2))
            {
                return m_defaultSubstitutionCost;
            }

            // Same representative means same group, so the pair gets the cheaper equivalent cost;
            // characters from two different groups still cost the default.
            if (c1 == c2)
            {
                return m_ocrEquivalentSubstitutionCost;
            }
            else
            {
                return m_defaultSubstitutionCost;
            }
        }

        /// <summary>
        /// Default cost of deleting one character. Can be set externally.
        /// </summary>
        /// <returns>Cost of deleting a character.</returns>
        private int DefaultDeletionCost(int indexInString1)
        {
            return m_deletionCost;
        }

        /// <summary>
        /// Default cost of inserting one character. Can be set externally.
        /// </summary>
        /// <returns>Cost of inserting a character.</returns>
        private int DefaultInsertionCost(int indexInString2)
        {
            return m_insertionCost;
        }

        /// <summary>
        /// Cost of an OCR substitution
        /// </summary>
        private int m_ocrEquivalentSubstitutionCost;

        /// <summary>
        /// Dictionary mapping equivalent characters.
        /// </summary>
        private Dictionary<char, char> m_ocrEquivalents;

        /// <summary>
        /// Cost of an insertion.
        /// </summary>
        private int m_insertionCost = 1;

        /// <summary>
        /// Cost of a deletion.
        /// </summary>
        private int m_deletionCost = 1;

        /// <summary>
        /// Cost of a default substitution.
        /// </summary>
        private int m_defaultSubstitutionCost = 1;

        /// <summary>
        /// First string.
        /// </summary>
        private string m_string1;

        /// <summary>
        /// Second string.
        /// </summary>
        private string m_string2;
    }
}
