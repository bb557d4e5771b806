/*
 * Finds the longest run of consecutive aligned character pairs that are equal or OCR-equivalent,
 * reading the pairs from an edit-distance trace. A run continues while each pair advances by
 * exactly one in both strings and its characters match; a gap or a mismatch closes it. Equivalence
 * is found by scanning the group strings for one that contains both characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QualaZo.LPR.StringsComparator
{
    static class MaxNumberOfContiguousCharacters
    {
        public static int Calculate(string input1, string input2, List<Interface.EditDistanceTraceEntry> editDistanceTraceEntries, string [] unicodeOcrEquivalents)
        {
            // With no paired positions, for instance when one string is empty, there is no run.
            if (editDistanceTraceEntries.Count == 0)
            {
                return 0;
            }

            var max = 0;
            var maxCountPerRowList = new List<int>();

            var previousEditDistanceTraceEntry = editDistanceTraceEntries[0];

            // The first pair seeds the running count.
            if(AreEqual(input1[previousEditDistanceTraceEntry.IndexInString1], input2[previousEditDistanceTraceEntry.IndexInString2], unicodeOcrEquivalents))
            {
                max++;
            }

            for(int i=1; i< editDistanceTraceEntries.Count; i++)
            {
                var currentEditDistanceTraceEntry = editDistanceTraceEntries[i];    
                // A gap in either index ends the run even if both pairs match; for example (0,0),
                // (1,1), (3,2) starts a new run at the third pair.
                if (!AreContiguousCharacters(previousEditDistanceTraceEntry, currentEditDistanceTraceEntry))
                {
                    maxCountPerRowList.Add(max);
                    max = 0;
                }

                if (AreEqual(input1[currentEditDistanceTraceEntry.IndexInString1], input2[currentEditDistanceTraceEntry.IndexInString2], unicodeOcrEquivalents))
                {
                    max++;
                }
                else
                {
                    // A mismatched pair closes the run and counts toward neither neighbour; the
                    // extra zero entries this can add do not affect the maximum.
                    maxCountPerRowList.Add(max);
                    max = 0;
                }
                previousEditDistanceTraceEntry = currentEditDistanceTraceEntry;
            }

            maxCountPerRowList.Add(max);

            // Sorting and then taking the last element yields the maximum; the list is never empty
            // because of the final Add.
            maxCountPerRowList.Sort();

            return maxCountPerRowList[maxCountPerRowList.Count - 1];
        }

        static bool AreContiguousCharacters(Interface.EditDistanceTraceEntry previousEditDistanceTraceEntry, Interface.EditDistanceTraceEntry currentEditDistanceTraceEntry)
        {
            if (previousEditDistanceTraceEntry.IndexInString1 +1 != currentEditDistanceTraceEntry.IndexInString1)
            {
                return false;
            }
            if (previousEditDistanceTraceEntry.IndexInString2 + 1 != currentEditDistanceTraceEntry.IndexInString2)
            {
                return false;
            }
            return true;
        }

        static bool AreEqual(char char1, char char2, string[] unicodeOcrEquivalents)
        {
            if (char1 == char2)
            {
                return true;
            }

            return ((unicodeOcrEquivalents != null) && AreEquivalent(char1, char2, unicodeOcrEquivalents));
        }

        static bool AreEquivalent(char char1, char char2, string[] unicodeOcrEquivalents)
        {
            if (unicodeOcrEquivalents == null)
                return false;

            var result = false;
            foreach (var ocrEquivalent in unicodeOcrEquivalents)
            {
                // Both characters must appear in the same group string; string.Contains(string) is
                // an ordinal search, and equal characters were already handled by AreEqual.
                if (ocrEquivalent.Contains(char1.ToString(CultureInfo.InvariantCulture)) && ocrEquivalent.Contains(char2.ToString(CultureInfo.InvariantCulture)))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }
    }
}
