namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Edit distance trace entry
    /// </summary>
    public struct EditDistanceTraceEntry
    {
        /// <summary>
        /// Index in string 1.
        /// </summary>
        public int IndexInString1;

        /// <summary>
        /// Index in string 2.
        /// </summary>
        public int IndexInString2;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="indexInString1">Index in string 1.</param>
        /// <param name="indexInString2">Index in string 2.</param>
        public EditDistanceTraceEntry(int indexInString1, int indexInString2)
        {
            // Both indexes are stored exactly as given; this type puts no range on them.
            IndexInString1 = indexInString1;
            IndexInString2 = indexInString2;
        }
    }
}
