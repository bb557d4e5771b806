namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Delegate function that gives the cost of inserting a character at a given position.
    /// </summary>
    /// <param name="indexInString2">Index in string2.</param>
    /// <returns>Int, cost of inserting this character.</returns>
    public delegate int InsertionCostDelegate(int indexInString2);
}
