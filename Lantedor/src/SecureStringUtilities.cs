using System;
using System.Runtime.InteropServices;
using System.Security;
using Lantedor.Security;
using Lantedor.Utils;

namespace Lantedor
{
    /// <summary>
    /// Utility methods for the SecureString class
    /// </summary>
    public static class SecureStringUtilities
    {
        [DllImport("msvcrt.dll", EntryPoint = "memcmp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int MemoryCompare(IntPtr b1, IntPtr b2, IntPtr count);

        private static readonly SecureString s_emptyString = ToSecureString("");

        public static SecureString EmptyString => GetEmptyString();

        /// <summary>
        /// Retrieves an empty string ("")
        /// </summary>
        /// <param name="willNeverDispose">If true, the returned instance is shared and should never be disposed to avoid
        /// affecting others.
        /// If false, the returned string will have been copied and can/should be disposed.</param>
        public static SecureString GetEmptyString(bool willNeverDispose = false)
        {
            var str = s_emptyString;
            if (!willNeverDispose) str = str.Copy().AsReadonly(true);
            return str;
        }

        /// <summary>
        /// Converts a regular string into SecureString
        /// </summary>
        public static unsafe SecureString ToSecureString(this string s)
        {
            Guard.ArgumentNotNull(s, nameof(s));
            fixed (char* ptr = s)
                return new SecureString(ptr, s.Length).AsReadonly(true);
        }

        /// <summary>
        /// Converts the specified string to readonly instance, copying if required.
        /// This method assumes that it is okay to work with the readonly version of the string, thus
        /// not copying the input for performance reasons.
        /// </summary>
        /// <param name="str">The string to convert.</param>
        /// <returns>The readonly instance (potentially the same instance)</returns>
        public static SecureString AsReadonly(this SecureString str, bool canMutateInstance = false)
        {
            //Already readonly or null, do nothing
            if (str?.IsReadOnly() ?? true) return str;

            if (!canMutateInstance) str = str.Copy();
            str.MakeReadOnly();
            return str;
        }

        [Obsolete("This is too bug-prone, use StringEquals instead", true)]
        public static bool Equals(this SecureString s, SecureString other)
        {
            throw new NotSupportedException();
        }
        [Obsolete("This is too bug-prone, use StringEquals instead", true)]
        public static bool Equals(this SecureString s, string other)
        {
            throw new NotSupportedException();
        }

        [Obsolete("This is too bug-prone, use StringEquals instead", true)]
        public static new bool Equals(object o1, object o2)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Converts a SecureString into a regular string
        /// </summary>
        public static string ToUnsecureString(this SecureString s)
        {
            Guard.ArgumentNotNull(s, nameof(s));
            using (var bytes = s.AllocGlobalUnicode())
                return Marshal.PtrToStringUni(bytes);
        }

        /// <summary>
        /// Allocate a "raw" unicode block outside the GC heap.
        /// Use ToCharArray/ToUTF8 bytes instead.
        /// </summary>
        public static AutoClearUnmanagedUniBytes AllocGlobalUnicode(this SecureString s)
        {
            return new AutoClearUnmanagedUniBytes(s);
        }

        /// <summary>
        /// Returns whether or not two SecureStrings or regular strings are the same
        /// or not. This is useful when creating immutable objects where you need to
        /// provide a mutable version for lists.
        /// </summary>
        /// <param name="s1">The first SecureString</param>
        /// <param name="s2">The second SecureString</param>
        /// <returns>True if both SecureStrings are equal</returns>
        public static bool AreEqual(SecureString s1, SecureString s2)
        {
            return s1.StringEquals(s2);
        }

        /// <summary>
        /// Returns whether or not a SecureString is equal to a regular string
        /// </summary>
        /// <param name="s1">The SecureString</param>
        /// <param name="s2">The regular string</param>
        public static bool AreEqual(SecureString s1, string s2)
        {
            return s1.StringEquals(s2);
        }

        /// <summary>
        /// Allow comparing a string and/or SecureString.
        /// DO NOT USE - is password-sniffable because not constant time.
        /// </summary>
        public static bool AreStringObjectsEqual(object s1, object s2)
        {
            if (s1 != null && !(s1 is String) && !(s1 is SecureString))
                throw new ArgumentException("This must be a String or a SecureString", nameof(s1));

            if (s2 != null && !(s2 is String) && !(s2 is SecureString))
                throw new ArgumentException("This must be a String or a SecureString", nameof(s2));

            if (s1 is SecureString)
            {
                // String and SecureString
                if (s2 is SecureString)
                    return AreEqual((SecureString)s1, (SecureString)s2);

                return AreEqual((SecureString)s1, (string)s2);
            }
            else if (s2 is SecureString)
                // Reverse logic for String and SecureString
                return AreEqual((SecureString)s2, (string)s1);

            // String and String logic
            return (string)s1 == (string)s2;
        }

        /// <summary>
        /// Returns whether or not two SecureStrings are equal
        /// </summary>
        /// <param name="s1">The first SecureString</param>
        /// <param name="s2">The second SecureString</param>
        /// <returns>True if both SecureStrings are equal</returns>
        public static bool StringEquals(this SecureString s1, SecureString s2)
        {
            if (s1 == null != (s2 == null))
                return false;

            if (s1 == null)
                return true;

            if (s1.Length != s2.Length)
                return false;

            //don't try memcmp'ing empty strings, for two reasons:
            //1 - we know they are equal (since they have the same length)
            //2 - they have a null value and trying to operate on these pointers would crash the application
            if (s1.Length == 0)
                return true;

            using (var str1 = s1.AllocGlobalUnicode())
            using (var str2 = s2.AllocGlobalUnicode())
                return 0 == MemoryCompare(str1, str2, new IntPtr(s1.Length * 2));
        }

        /// <summary>
        /// Returns whether or not a SecureString is equal to a regular string
        /// </summary>
        /// <param name="s1">The SecureString</param>
        /// <param name="s2">The regular string</param>
        public static unsafe bool StringEquals(this SecureString s1, string s2)
        {
            if (s1 == null != (s2 == null))
                return false;

            if (s1 == null)
                return true;

            if (s1.Length != s2.Length)
                return false;

            //don't try memcmp'ing empty strings, for two reasons:
            //1 - we know they are equal (since they have the same length)
            //2 - they have a null value and trying to operate on these pointers would crash the application
            if (s1.Length == 0)
                return true;

            using (var str1 = s1.AllocGlobalUnicode())
            fixed (char* str2 = s2)
                return 0 == MemoryCompare(str1, new IntPtr(str2), new IntPtr(s1.Length * 2));
        }

        /// <summary>
        /// Converts a SecureString into a little endian UTF8-encoded byte array.
        /// </summary>
        public static unsafe byte[] ToUTF8Bytes(this SecureString s)
        {
            Guard.ArgumentNotNull(s, nameof(s));

            if (s.Length == 0) return EmptyArray.Empty<byte>();

            using (var unmanagedString = s.AllocGlobalUnicode())
            {
                var charPtr = (char*)unmanagedString.Data.ToPointer();
                var rv = new byte[System.Text.Encoding.UTF8.GetByteCount(charPtr, s.Length)];
                fixed (byte* bytesPtr = rv)
                    System.Text.Encoding.UTF8.GetBytes(charPtr, s.Length, bytesPtr, rv.Length);
                return rv;
            }
        }

        /// <summary>
        /// Converts a little endian UTF8-encoded byte array into a SecureString.
        /// </summary>
        public static SecureString FromUtf8Bytes(byte[] bytes)
        {
            return FromUtf8Bytes(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Converts a little endian UTF8-encoded byte array into a SecureString.
        /// </summary>
        public static unsafe SecureString FromUtf8Bytes(byte[] bytes, int ofs, int len)
        {
            if (len == 0) return EmptyString;

            using (var chars = (AutoClearArray<char>)System.Text.Encoding.UTF8.GetChars(bytes, ofs, len))
            {
                if (chars.Array.Length == 0) return EmptyString;

                fixed (char* ptr = chars.Array)
                    return new SecureString(ptr, chars.Array.Length).AsReadonly(true);
            }
        }

        /// <summary>
        /// Converts the specified SecureString into a protected data
        /// </summary>
        /// <param name="s">The sensitive data.</param>
        /// <param name="optionalEntropy">Additional entropy.</param>
        /// <param name="scope">Specification on how the data should be protected.</param>
        /// <returns>The protected data</returns>
        public static byte[] ToProtectedData(this SecureString s, byte[] optionalEntropy, System.Security.Cryptography.DataProtectionScope scope)
        {
            Guard.ArgumentNotNull(s, nameof(s));

            //Allocate the maximum required number of bytes
            using (var arr = new AutoClearArray<byte>(s.Length * 2))
            {
                //Allocate an unmanaged copy of the string using a compatible format
                using (var unmanagedString = s.AllocGlobalUnicode())
                {
                    //Copy the unmanaged string into the byte array
                    Marshal.Copy(unmanagedString, arr, 0, arr.Array.Length);

                    //Protect the data and returns it
                    return System.Security.Cryptography.ProtectedData.Protect(arr, optionalEntropy, scope);
                }
            }
        }

        /// <summary>
        /// Converts protected data back into a SecureString
        /// </summary>
        /// <param name="protectedData">The protected data</param>
        /// <param name="optionalEntropy">Optional entropy that is used to unprotect the data</param>
        /// <param name="scope">Scope of what can use the protected data</param>
        public static unsafe SecureString ProtectedDataToSecureString(byte[] protectedData, byte[] optionalEntropy, System.Security.Cryptography.DataProtectionScope scope)
        {
            Guard.ArgumentNotNull(protectedData, nameof(protectedData));

            using (var bytes = (AutoClearArray<byte>)System.Security.Cryptography.ProtectedData.Unprotect(protectedData, optionalEntropy, scope))
            {
                //Sanity check, out data needs to be Unicode-compatible
                if (bytes.Length % 2 != 0)
                    throw new ArgumentException("Invalid data provided");

                if (bytes.Length == 0)
                    return EmptyString;

                //Create the secure string from the unprotected data
                fixed (byte* ptr = bytes.Array)
                    return new SecureString((char*)ptr, bytes.Length / 2);
            }
        }

        /// <summary>
        /// Converts this SecureString into a character array
        /// </summary>
        /// <param name="s">The secure string passed in</param>
        /// <returns>This secure string as a character array</returns>
        public static unsafe char[] ToCharArray(this SecureString s)
        {
            Guard.ArgumentNotNull(s, nameof(s));

            //Create an empty copy of the string
            var rv = new char[s.Length];

            //Transform the string in an unmanaged buffer so we can transfer the actual chars
            using (var unmanagedString = s.AllocGlobalUnicode())
            {
                //Point back in the unmanaged data to get the actual representation
                var chrPtr = (char*)unmanagedString.Data.ToPointer();

                //And do a raw copy of the string to the char buffer
                for (int i = 0; i != rv.Length; i++, ++chrPtr)
                    rv[i] = *chrPtr;

                return rv;
            }
        }
    }
}
