using System.Linq;
using System.Runtime.InteropServices;
using System.Security;


namespace Lantedor
{
    /// <summary>
    /// Compare two objects
    /// </summary>
    public class CompareObjects
    {

        /// <summary>
        /// Compare two objects taking into account null.
        /// </summary>
        /// <param name="a1">the first to compare</param>
        /// <param name="a2">the second to compare</param>
        /// <returns>true if the objects are the same, false elsewhere</returns>
        public static bool CompareObject(object a1, object a2)
        {
            if (a1 == null && a2 != null)
                return false;
            if (a1 != null && a2 == null)
                return false;
            if (a1 != null && !a1.Equals(a2))
                return false;
            return true;

        }

        /// <summary>
        /// Compare two objects taking into account null and empty.
        /// </summary>
        /// <param name="a1">the first to compare</param>
        /// <param name="a2">the second to compare</param>
        /// <returns>true if the objects are the same, false elsewhere</returns>
        public static bool CompareStringNullEmptySame(string a1, string a2)
        {
            if ((System.String.IsNullOrEmpty(a1) && System.String.IsNullOrEmpty(a2)))
                return true;
            return System.String.Equals(a1, a2);
        }

        /// <summary>
        /// Compare two objects taking into account null and empty.
        /// </summary>
        /// <param name="a1">the first to compare</param>
        /// <param name="a2">the second to compare</param>
        /// <param name="maxNbCharsInString">the maximum number of characters to consider from the two string</param>
        /// <returns>true if the objects are the same, false elsewhere</returns>
        public static bool CompareStringNullEmptySame(string a1, string a2, int maxNbCharsInString)
        {
            if (System.String.IsNullOrEmpty(a1) && System.String.IsNullOrEmpty(a2))
                return true;
            if (a1 == null || a2 == null)
                return false;

            string s1 = a1.Substring(0, a1.Length < maxNbCharsInString ? a1.Length : maxNbCharsInString);
            string s2 = a2.Substring(0, a2.Length < maxNbCharsInString ? a2.Length : maxNbCharsInString);

            return s1.Equals(s2);
        }

        /// <summary>
        /// Compare two DateTime objects.
        /// </summary>
        /// <param name="a1">the first to compare</param>
        /// <param name="a2">the second to compare</param>
        /// <returns>true if the objects are the same, false elsewhere</returns>
        public static bool CompareDateTime(System.DateTime a1, System.DateTime a2)
        {
            System.TimeSpan delataTime = new System.TimeSpan(0, 0, 0, 0, 100);
            return CompareDateTime(a1, a2, delataTime);
    }

        /// <summary>
        /// Compare two DateTime objects.
        /// </summary>
        /// <param name="a1">the first to compare</param>
        /// <param name="a2">the second to compare</param>
        /// <param name="maxDelta">the delta time two kept the two sates the same</param>
        /// <returns>true if the objects are the same, false elsewhere</returns>
        public static bool CompareDateTime(System.DateTime a1, System.DateTime a2, System.TimeSpan maxDelta)
        {
            return (a1 - a2).Duration() < maxDelta;
        }

        /// <summary>
        /// Compare two byte Object taking into account null and empty.
        /// </summary>
        /// <param name="a1">the first to compare</param>
        /// <param name="a2">the second to compare</param>
        /// <returns>true if the objects are the same, false elsewhere</returns>
        public static bool CompareByteArrays(byte[] a1, byte[] a2)
        {
            if (a1 == null && a2 != null)
                return false;
            if (a1 != null && a2 == null)
                return false;
            if (a1 != null && !a1.SequenceEqual<byte>(a2))
                return false;
            return true;
        }

        /// <summary>
        /// Compares two secure strings.
        /// </summary>
        /// <param name="s1">The first secured string.</param>
        /// <param name="s2">The second secured string.</param>
        /// <returns>True is both secured strings are the same, False elsewhere.</returns>
        public static bool CompareSecureString(SecureString s1, SecureString s2)
        {
            if (s1 == null)
            {
                throw new System.ArgumentNullException("s1");
            }

            if (s2 == null)
            {
                throw new System.ArgumentNullException("s2");
            }

            if (s1.Length != s2.Length)
            {
                return false;
            }

            System.IntPtr s1ptr = System.IntPtr.Zero;
            System.IntPtr s2ptr = System.IntPtr.Zero;
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // PrepareConstrainedRegions does not prepare the whole block because of
                // conditional branch instructions.
                s1ptr = Marshal.SecureStringToBSTR(s1);
                s2ptr = Marshal.SecureStringToBSTR(s2);
                unsafe
                {
                    char* p1 = (char*)s1ptr.ToPointer();
                    char* p2 = (char*)s2ptr.ToPointer();
                    while (*p1 != (char)0 && *p2 != (char)0)
                    {
                        if (*p1 != *p2)
                        {
                            return false;
                        }
                        p1++;
                        p2++;
                    }
                }
                return true;
            }
            finally
            {
                if (s1ptr != System.IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(s1ptr);

                if (s2ptr != System.IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(s2ptr);
            }
        }

    }
}
