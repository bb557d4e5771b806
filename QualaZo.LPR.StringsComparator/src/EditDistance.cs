/*
 * Generic weighted edit-distance dynamic program over two sequences known only by their lengths.
 * Costs come from three position-keyed delegates, so callers can compare strings or lists of reads
 * alike. Distance fills an (n+1)×(m+1) Workspace grid in which each cell holds the cheapest cost
 * of turning the first i items into the first j, plus the last step chosen. FillTrace walks those
 * steps back from the bottom-right corner to list paired positions in ascending order. Instance
 * methods reuse one Workspace, so a trace always reflects the most recent calculation on that
 * instance.
 */
using System.Collections.Generic;

namespace QualaZo.LPR.StringsComparator
{
    public class EditDistance : Interface.IEditDistance
    {
        public Interface.SubstitutionCostDelegate SubstitutionCost { get; set; }
        public Interface.InsertionCostDelegate InsertionCost { get; set; }
        public Interface.DeletionCostDelegate DeletionCost { get; set; }

        /// <summary>
        /// Reused across Calculate calls to avoid reallocation; it only grows, never shrinks.
        /// </summary>
        readonly Workspace m_workspace = new Workspace();

        public EditDistance(Interface.SubstitutionCostDelegate substitutionCostDelegate, Interface.InsertionCostDelegate insertionCostDelegate, Interface.DeletionCostDelegate deletionCostDelegate)
        {
            SubstitutionCost = substitutionCostDelegate;
            InsertionCost = insertionCostDelegate;
            DeletionCost = deletionCostDelegate;
        }

        protected EditDistance()
        {
        }

        /// <summary>
        /// Uses whichever delegates are currently assigned; a null one makes Distance throw
        /// ArgumentNullException.
        /// </summary>
        public int Calculate(int string1Length, int string2Length)
        {
            return Distance(string1Length, string2Length, SubstitutionCost, InsertionCost, DeletionCost, m_workspace);
        }

        public int Calculate(int string1Length, int string2Length, List<Interface.EditDistanceTraceEntry> trace)
        {
            // The trace must be read straight after the calculation, because the next Calculate
            // overwrites the shared workspace.
            var result = Calculate(string1Length, string2Length);
            FillTrace(m_workspace, trace);
            return result;
        }

        public static int Distance(
            int string1Length,
            int string2Length,
            Interface.SubstitutionCostDelegate substitutionCostDelegate,
            Interface.InsertionCostDelegate insertionCostDelegate,
            Interface.DeletionCostDelegate deletionCostDelegate,
            List<Interface.EditDistanceTraceEntry> trace,
            Workspace workspace)
        {
            // A null workspace is replaced here rather than inside the inner Distance, so
            // FillTrace reads the same grid that was filled. The trace list must not be null,
            // since FillTrace clears it directly.
            if (workspace == null)
            {
                workspace = new Workspace();
            }

            var result = Distance(string1Length, string2Length, substitutionCostDelegate, insertionCostDelegate, deletionCostDelegate, workspace);
            FillTrace(workspace, trace);
            return result;
        }

        public static int Distance(
            int string1Length,
            int string2Length,
            Interface.SubstitutionCostDelegate substitutionCostDelegate,
            Interface.InsertionCostDelegate insertionCostDelegate,
            Interface.DeletionCostDelegate deletionCostDelegate,
            Workspace workspace)
        {
            if (string1Length < 0)
            {
                throw new System.ArgumentException("string1Length cannot be negative.", "string1Length");
            }

            if (string2Length < 0)
            {
                throw new System.ArgumentException("string2Length cannot be negative.", "string2Length");
            }

            if (substitutionCostDelegate == null)
            {
                throw new System.ArgumentNullException("substitutionCostDelegate");
            }

            if (insertionCostDelegate == null)
            {
                throw new System.ArgumentNullException("insertionCostDelegate");
            }

            if (deletionCostDelegate == null)
            {
                throw new System.ArgumentNullException("deletionCostDelegate");
            }

            if (workspace == null)
            {
                workspace = new Workspace();
            }

            workspace.AllocateIfNecessary(string1Length, string2Length);

            // Turning empty into empty costs 0; this cell's action is never read, because the walk
            // back stops once either index reaches 0.
            workspace.Entries[0, 0] = new Workspace.WorkspaceEntry(0, Workspace.ActionTakenEnum.Change);

            for (int i = 1; i <= string1Length; i++)
            {
                // The first column holds cumulative costs of deleting the first i items; with unit
                // costs it reads 0, 1, 2, 3 and so on.
                workspace.Entries[i, 0] = new Workspace.WorkspaceEntry(workspace.Entries[i - 1, 0].PrefixTraceCost + deletionCostDelegate(i - 1), Workspace.ActionTakenEnum.Deletion);
            }

            for (int i = 1; i <= string2Length; i++)
            {
                // The first row likewise holds cumulative costs of inserting the first j items of
                // sequence 2.
                workspace.Entries[0, i] = new Workspace.WorkspaceEntry(workspace.Entries[0, i - 1].PrefixTraceCost + insertionCostDelegate(i - 1), Workspace.ActionTakenEnum.Insertion);
            }

            for (var i = 1; i <= string1Length; i++)
            {
                for (var j = 1; j <= string2Length; j++)
                {
                    // Diagonal pairs item i-1 with item j-1 (a match when the cost is 0), up
                    // deletes item i-1, and left inserts item j-1.
                    var substitutionCost = workspace.Entries[i - 1, j - 1].PrefixTraceCost + substitutionCostDelegate(i - 1, j - 1);
                    var deletionCost = workspace.Entries[i - 1, j].PrefixTraceCost + deletionCostDelegate(i - 1);
                    var insertionCost = workspace.Entries[i, j - 1].PrefixTraceCost + insertionCostDelegate(j - 1);
                    int editDistance;
                    Workspace.ActionTakenEnum actionTaken;
                    // Ties go to substitution first, then deletion beats insertion, which fixes
                    // the alignment reported when several paths cost the same. With unit costs,
                    // "ab" against "b" gives cell [2,1] diagonal 1, deletion 2 and insertion 3, so
                    // Change wins and the trace pairs (1,0).
                    if (substitutionCost <= deletionCost)
                    {
                        if (substitutionCost <= insertionCost)
                        {
                            editDistance = substitutionCost;
                            actionTaken = Workspace.ActionTakenEnum.Change;
                        }
                        else
                        {
                            editDistance = insertionCost;
                            actionTaken = Workspace.ActionTakenEnum.Insertion;
                        }
                    }
                    else if (deletionCost <= insertionCost)
                    {
                        editDistance = deletionCost;
                        actionTaken = Workspace.ActionTakenEnum.Deletion;
                    }
                    else
                    {
                        editDistance = insertionCost;
                        actionTaken = Workspace.ActionTakenEnum.Insertion;
                    }
                    workspace.Entries[i, j] = new Workspace.WorkspaceEntry(editDistance, actionTaken);
                }
            }

            // The bottom-right cell holds the cost of the full transformation.
            return workspace.Entries[string1Length, string2Length].PrefixTraceCost;
        }

        static void FillTrace(Workspace workspace, List<Interface.EditDistanceTraceEntry> trace)
        {
            // The lengths come from the last allocation call, not from the grid's dimensions,
            // because the grid may be larger from an earlier call.
            var i = workspace.String1Length;
            var j = workspace.String2Length;

            trace.Clear();

            // The walk stops when either index reaches 0, so leftover leading insertions or
            // deletions add nothing; only diagonal steps are ever recorded.
            while ((i != 0) && (j != 0))
            {
                switch (workspace.Entries[i, j].ActionTaken)
                {
                    case Workspace.ActionTakenEnum.Deletion:
                        i--;
                        break;
                    case Workspace.ActionTakenEnum.Insertion:
                        j--;
                        break;
                    case Workspace.ActionTakenEnum.Change:
                        // Change covers both exact matches and real substitutions; consumers must
                        // compare the items themselves to tell them apart.
                        trace.Add(new Interface.EditDistanceTraceEntry(i - 1, j - 1));
                        i--;
                        j--;
                        break;
                }
            }

            // Entries were collected from the end backwards; this in-place swap puts them in
            // ascending order.
            for (int start = 0, end = trace.Count - 1; start < end; start++, end--)
            {
                var temp = trace[start];
                trace[start] = trace[end];
                trace[end] = temp;
            }
        }

        public class Workspace
        {
            internal WorkspaceEntry[,] Entries { get; private set; }

            internal int String1Length { get; private set; }
            internal int String2Length { get; private set; }

            internal void AllocateIfNecessary(int string1Length, int string2Length)
            {
                // The grid is reallocated only when it is too small in either dimension; a larger
                // old grid is reused, and stale cells beyond the current lengths are never read.
                if ((Entries == null)
                    || (Entries.GetLength(0) < string1Length + 1)
                    || (Entries.GetLength(1) < string2Length + 1))
                {
                    Entries = new WorkspaceEntry[string1Length + 1, string2Length + 1];
                }
                String1Length = string1Length;
                String2Length = string2Length;
            }

            internal enum ActionTakenEnum
            {
                Change,
                Insertion,
                Deletion
            }

            internal struct WorkspaceEntry
            {
                public readonly int PrefixTraceCost;
                public readonly ActionTakenEnum ActionTaken;

                public WorkspaceEntry(int prefixTraceCost, ActionTakenEnum actionTaken)
                {
                    PrefixTraceCost = prefixTraceCost;
                    ActionTaken = actionTaken;
                }
            }
        }
    }
}
