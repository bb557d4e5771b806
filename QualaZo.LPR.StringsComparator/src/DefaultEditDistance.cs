/*
 * Classic Levenshtein distance, in which every insertion, deletion and differing substitution
 * costs 1, built on EditDistance by binding three delegates in the constructor. Calculate stores
 * the strings in fields read by the substitution delegate and passes only their lengths to the
 * base. The static Distance helpers build a fresh instance per call, so they share no state; for
 * example "kitten" against "sitting" gives 3.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.LPR.StringsComparator
{
    public class DefaultEditDistance : EditDistance, Interface.IDefaultEditDistance
    {
        string m_string1;
        string m_string2;

        public DefaultEditDistance()
        {
            SubstitutionCost = DefaultSubstitutionCost;
            InsertionCost = DefaultInsertionCost;
            DeletionCost = DefaultDeletionCost;
        }

        public int Calculate(string string1, string string2)
        {
            if (string1 == null)
            {
                throw new ArgumentNullException("string1");
            }

            if (string2 == null)
            {
                throw new ArgumentNullException("string2");
            }

            // The strings must be stored before the base Calculate runs, because
            // DefaultSubstitutionCost indexes them.
            m_string1 = string1;
            m_string2 = string2;
            return Calculate(string1.Length, string2.Length);
        }

        public int Calculate(string string1, string string2, List<Interface.EditDistanceTraceEntry> trace)
        {
            if (string1 == null)
            {
                throw new ArgumentNullException("string1");
            }

            if (string2 == null)
            {
                throw new ArgumentNullException("string2");
            }

            if (trace == null)
            {
                throw new ArgumentNullException("trace");
            }

            m_string1 = string1;
            m_string2 = string2;
            return Calculate(string1.Length, string2.Length, trace);
        }

        /// <summary>
        /// Each call builds a new instance and therefore allocates a new workspace; repeated
        /// comparisons on one instance reuse a single grid.
        /// </summary>
        public static int Distance(string string1, string string2)
        {
            var editDistance = new DefaultEditDistance();
            return editDistance.Calculate(string1, string2);
        }

        public static int Distance(string string1, string string2, List<Interface.EditDistanceTraceEntry> trace)
        {
            var editDistance = new DefaultEditDistance();
            return editDistance.Calculate(string1, string2, trace);
        }

        int DefaultSubstitutionCost(int indexInString1, int indexInString2)
        {
            // Ordinal char comparison, so letters that differ only in case cost 1.
            if (m_string1[indexInString1] != m_string2[indexInString2])
            {
                return 1;  // all substitutions have a cost of 1
            }

            return 0;
        }

        static int DefaultDeletionCost(int indexInString1)
        {
            return 1;  // all deletions have a cost of 1
        }

        static int DefaultInsertionCost(int indexInString2)
        {
            return 1;  // all insertions have a cost of 1
        }
    }
}
