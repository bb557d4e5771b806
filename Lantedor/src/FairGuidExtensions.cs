namespace Lantedor
{
    /// <summary>
    /// Extensions that make use of the FairGuidComparer instead of Microsoft's code.
    /// </summary>
    public static class FairGuidExtensions
    {
        /// <summary>
        /// Gets the fair hash code of a specified guid, which does not mask bytes,
        /// unlike microsoft's implementation. Should be used in all places where
        /// a lookup will be made in a dictionary by guids.
        /// </summary>
        /// <param name="g">Guid to calculate hash for</param>
        /// <returns>Hash code of GUID</returns>
        public static int GetFairHashCode(this System.Guid g)
        {
            return Lantedor.FairGuidComparer.Default.GetHashCode(g);
        }
    }
}
