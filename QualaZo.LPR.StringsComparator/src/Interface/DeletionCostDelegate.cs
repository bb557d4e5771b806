namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Delegate function that gives the cost of deleting a character at a given position.
    /// </summary>
    /// <param name="indexInString1">Index in string1.</param>
    /// <returns>Int, cost of deleting this character.</returns>
    public delegate int DeletionCostDelegate(int indexInString1);
}
