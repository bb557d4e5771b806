namespace QualaZo.LPR.StringsComparator.Interface
{
    /// <summary>
    /// Edit distance with OCR-equivalent characters, for strings of characters 0 to 255 only.
    /// </summary>
    public interface IAnsiOcrEquivalentEditDistance : IOcrEquivalentEditDistance
    {
    }
}
