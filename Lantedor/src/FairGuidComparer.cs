using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Lantedor
{
    /// <summary>
    /// Class used to compare a GUID like they were fair 128-bits integer.
    /// Removes the guid masking bytes that might cause collisions for
    /// comparisons. Microsoft's implementation also doesn't make use of
    /// the long words, which Microsoft does on GetHashCode.
    /// </summary>
    public class FairGuidComparer : IEqualityComparer<System.Guid>, System.Collections.IEqualityComparer
    {
        /// <summary>
        /// Returns if two GUIDs are equal masking bytes that do not
        /// affect their fairness.
        /// </summary>
        /// <param name="left">First GUID to compare</param>
        /// <param name="right">Second GUID to compare</param>
        /// <returns>True if they were equal (considering the masked bytes), False otherwise</returns>
        public unsafe bool Equals(System.Guid left, System.Guid right)
        {
            long* pLeft = (long*)&left;
            long* pRight = (long*)&right;
            long lLeft1 = *(pLeft);
            long lLeft2 = *(pLeft + 1);
            long lRight1 = *(pRight);
            long lRight2 = *(pRight + 1);
            return lLeft1 == lRight1 && lLeft2 == lRight2;
        }

        /// <summary>
        /// Gets hash using full GUID, unlike microsoft that masks bytes and also
        /// handles the 128-bit guid like it was four 32-bit integers to avoid
        /// extra work for masking.
        /// </summary>
        /// <param name="guid">Guid to get hash code for</param>
        /// <returns>Hashcode</returns>
        public unsafe int GetHashCode(System.Guid guid)
        {
            int* pHash = (int*)&guid;
            var i32 = *pHash;
            var j32 = *(pHash + 1);
            var k32 = *(pHash + 2);
            var l32 = *(pHash + 3);
            return (((i32 * 397 ^ j32) * 397 ^ k32) * 397 ^ l32);
        }

        /// <summary>
        /// Comparison instance that can be used in all comparison operations
        /// </summary>
        public static FairGuidComparer Default { get; } = new FairGuidComparer();

        bool System.Collections.IEqualityComparer.Equals(object x, object y)
        {
            return Equals((System.Guid)x, (System.Guid)y);
        }

        int System.Collections.IEqualityComparer.GetHashCode(object obj)
        {
            return GetHashCode((System.Guid)obj);
        }
    }
}
