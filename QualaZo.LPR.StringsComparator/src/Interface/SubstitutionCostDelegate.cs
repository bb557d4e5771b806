namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Delegate function that gives the cost of substitution of two characters
    /// given two index. index do not necessarily refer to strings.
    /// </summary>
    /// <param name="indexInString1">Index of character in string1.</param>
    /// <param name="indexInString2">Index of character in string2.</param>
    /// <returns>Int, cost of substituting character at indexInString1 by character at indexInString2.</returns>
    public delegate int SubstitutionCostDelegate(int indexInString1, int indexInString2);
}
