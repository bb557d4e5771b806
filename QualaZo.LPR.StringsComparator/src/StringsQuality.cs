/*
 * Grades a string against an expected one by unit-cost Levenshtein distance: distances 0, 1 and 2
 * each map to their own grade, and anything larger maps to Bad. Compare returns the second grade's
 * numeric value minus the first, so its sign follows the declared order of the Quality members.
 */
using System;

namespace QualaZo.LPR.StringsComparator
{
    public static class StringsQuality
    {
        public static Interface.Quality ComputeStringQuality(string inputString, string expectedString)
        {
            // A null argument makes DefaultEditDistance throw ArgumentNullException.
            var editDistance = DefaultEditDistance.Distance(inputString, expectedString);

            if (editDistance == 0)
            {
                return Interface.Quality.Perfect;
            }

            if (editDistance == 1)
            {
                return Interface.Quality.NMinusOne;
            }

            if (editDistance == 2)
            {
                return Interface.Quality.NMinusTwo;
            }

            return Interface.Quality.Bad;
        }

        public static int Compare(Interface.Quality quality1, Interface.Quality quality2)
        {
            // Convert.ToInt32 on the boxed enum returns its underlying number.
            return Convert.ToInt32(quality2) - Convert.ToInt32(quality1);
        }
    }
}
