using Lantedor.Interop.PInvoke;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace Lantedor.Utils
{
    /// <summary>
    /// Static class with usefull methods
    /// </summary>
    public static class Utilities
    {
        #region Imports

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern unsafe void* CopyMemory(void* dest, void* src, UInt64 count);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        public static extern IntPtr CopyMemory(IntPtr dest, IntPtr src, Int32 count);

        [DllImport("msvcrt.dll", EntryPoint = "memcmp", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern Int32 MemoryCompare(byte[] b1, byte[] b2, IntPtr count);

        ///<summary>Tries to convert a string to an Enum by performing a case insensitive parsing.</summary>
        ///<param name='input'>String to convert in the Enum</param>
        ///<param name='enumValue'>Converted value or default value if it could not be parsed</param>
        ///<return>True if the conversion succeeded, false otherwise.</return>
        public static bool TryParseEnum<T>(string input, out T enumValue)
        {
            enumValue = default(T);
            try
            {
                enumValue = (T)Enum.Parse(typeof(T), input, true);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Call <see cref="IDisposable.Dispose"/> if not null
        /// </summary>
        /// <param name="disposable">
        /// The object that may be disposed
        /// </param>
        /// <remarks>
        /// Use only for resolving a closure for the compiler. Do not use in other cases, will be removed eventually.
        /// </remarks>
        public static void IfNotNullDispose<T>(ref T disposable) where T : class, IDisposable
        {
            if (disposable != null)
            {
                disposable.Dispose();
                disposable = null;
            }
        }

        #endregion

        #region Various methods
        /// <summary>
        /// Extract the list of command line parameter (surrounded or not by quote)
        /// </summary>
        /// <param name="commandLine">
        /// The string containing the Command line
        /// </param>
        /// <returns>
        /// A List of string containing all the parameter
        /// </returns>
        public static List<string> ExtractCommandLineParameters(string commandLine)
        {
            if (commandLine == null)
            {
                throw new ArgumentNullException();
            }

            Regex regMatch = new Regex(@"""([^""]+)""|\s*([^""\s]+)");

            MatchCollection matches = regMatch.Matches(commandLine);
            List<string> lstParam = new List<string>(matches.Count);

            foreach(Match match in matches)
            {
                if (match.Success)
                {
                    string value = match.Value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = value.Trim();

                        lstParam.Add(value);
                    }
                }
            }
            lstParam.TrimExcess();

            return lstParam;
        }

        /// <summary>
        /// Format the size to the to convenient format
        /// </summary>
        /// <param name="size">Value</param>
        /// <returns>Size formated as a string</returns>
        public static string FormatFileSize(double size)
        {
            string str = string.Empty;
            double temp = System.Math.Abs(size);

            try
            {
                if (temp < 1024)
                {
                    if (temp == 1)
                    {
                        str = string.Format("{0} {1}", size, "byte");
                    }
                    else
                    {
                        str = string.Format("{0} {1}", size, "bytes");
                    }
                }
                else if (temp < 1024 * 1024)
                {
                    size /= 1024;
                    str = string.Format("{0:0.0} {1}", size, "KB");
                }
                else if (temp < 1024 * 1024 * 1024)
                {
                    size /= 1024 * 1024;
                    str = string.Format("{0:0.0} {1}", size, "MB");
                }
                else if (temp < 1024L * 1024 * 1024 * 1024)
                {
                    size /= 1024 * 1024 * 1024;
                    str = string.Format("{0:0.0} {1}", size, "GB");
                }
                else
                {
                    size /= 1024L * 1024 * 1024 * 1024;
                    str = string.Format("{0:0.0} {1}", size, "TB");
                }
            }
            catch
            { }

            return str;
        }

        #region To LogTime / LogSpan

        /// <summary>
        /// Generates a <see cref="LogTime"/> from the specified date.
        /// </summary>
        /// <param name="dateTime">The DateTime to log.</param>
        /// <param name="writeCompleteDate">True to separate date and time.</param>
        /// <returns>A <see cref="LogTime"/> for the specified date</returns>
        public static LogTime ToLogTime(this DateTime dateTime, bool writeCompleteDate)
        {
            return new LogTime(dateTime, writeCompleteDate);
        }

        /// <summary>
        /// Generates a <see cref="LogTime"/> from the specified date.
        /// </summary>
        /// <param name="dateTime">The DateTime to log.</param>
        /// <returns>A <see cref="LogTime"/> for the specified date</returns>
        public static LogTime ToLogTime(this DateTime dateTime)
        {
            return new LogTime(dateTime, false);
        }

        /// <summary>
        /// Generates a <see cref="LogTime"/> from the specified date.
        /// </summary>
        /// <param name="dateTime">This <see cref="DateTime"/> to log</param>
        /// <param name="writeCompleteDate">True to print the date, false otherwise.</param>
        /// <returns>A <see cref="LogTime"/> for the specified date</returns>
        public static LogTime ToLogTime(this DateTime? dateTime, bool writeCompleteDate = false)
        {
            return new LogTime(dateTime, writeCompleteDate);
        }

        /// <summary>
        /// Generates a string representation of the specified <see cref="TimeSpan"/>.
        /// </summary>
        /// <param name="timeSpan">The <see cref="TimeSpan"/> to log.</param>
        /// <returns>A <see cref="string"/> representing the specified <see cref="TimeSpan"/>.</returns>
        public static string ToLogSpan(this TimeSpan timeSpan)
        {
            var str = string.Empty;
            var sign = timeSpan < TimeSpan.Zero ? "-" : string.Empty;
            timeSpan = timeSpan.Duration();
            if (timeSpan.Days > 0)
            {
                str = $"{timeSpan.Days}.{timeSpan.Hours:00}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}";
            }
            else
            {
                str = timeSpan.Hours.ToString("00") + ":" + timeSpan.Minutes.ToString("00") + ":" + timeSpan.Seconds.ToString("00");
            }

            if (timeSpan.Milliseconds != 0)
            {
                str = string.Format("{0}.{1:000}", str, timeSpan.Milliseconds);
            }

            return sign + str;
        }

        /// <summary>
        /// Generates a string representation of the specified nullable <see cref="TimeSpan"/>.
        /// </summary>
        /// <param name="span">The nullable <see cref="TimeSpan"/> to log.</param>
        /// <returns>The string representing the null value or the specified <see cref="TimeSpan"/>.</returns>
        public static string ToLogSpan(this TimeSpan? span)
        {
            return span.HasValue ? span.Value.ToLogSpan() : "- not set -";
        }

        #endregion

        #region Copy memory


        public static void CopyMemory(byte[] dest, byte[] src, ulong count)
        {
            CopyMemory(dest, 0, src, 0, checked((int)count));
        }

        public static void CopyMemory(byte[] dest, int destOffset, byte[] src, int srcOffset, ulong count)
        {
            CopyMemory(dest, destOffset, src, srcOffset, checked((int)count));
        }

        /// <summary>
        /// UNSAFE :   Copies the memory using an unsafe and fixed pointers.
        ///            This version only checks the bounds of the source.
        /// </summary>
        public static unsafe void CopyMemory(IntPtr dest, byte[] src, int srcOffset, ulong count)
        {
            BoundCheck(src, srcOffset, checked((int)count), "src", "srcOffset", "count");

            fixed (byte* p = &src[srcOffset])
            {
                CopyMemory(dest.ToPointer(), p, count);
            }
        }

        /// <summary>
        /// UNSAFE :   Copies the memory using an unsafe and fixed pointers.
        ///            This version only checks the bounds of the destination.
        /// </summary>
        public static unsafe void CopyMemory(byte[] dest, int destOffset, IntPtr src, ulong count)
        {
            BoundCheck(dest, destOffset, checked((int)count), "dest", "destOffset", "count");

            fixed (byte* p = &dest[destOffset])
            {
                CopyMemory(p, src.ToPointer(), count);
            }
        }

        /// <summary>
        /// UNSAFE :   Copies the memory using an unsafe and fixed pointers.
        ///            This version performs bound checking on both buffers.
        /// </summary>
        public static unsafe void CopyMemory(byte[] dest, int destOffset, byte[] src, int srcOffset, int count)
        {
            int souceCount = count;
            int destCount = count;

            BoundCheck(dest, destOffset, destCount, "dest", "destOffset", "count");
            BoundCheck(src, srcOffset, souceCount, "src", "srcOffset", "count");

            fixed (byte* dstP = &dest[destOffset])
            {
                fixed (byte* srcP = &src[srcOffset])
                {
                    CopyMemory(dstP, srcP, (ulong)count);
                }
            }
        }

        private static void BoundCheck(byte[] src, int srcOffset, int count, string arrayArgName, string offsetArgName, string countArgName)
        {
            Guard.ArgumentNotNull(src, arrayArgName);

            if (count < 1)
            {
                if (count != 0)
                {
                    throw new ArgumentOutOfRangeException(countArgName, "Count must be positive");
                }

                return; // nothing to do 
            }

            if (srcOffset < 0)
            {
                throw new ArgumentOutOfRangeException(offsetArgName, "The offset must be positive");
            }

            if ((src.Length - srcOffset) < count)
            {
                throw new ArgumentOutOfRangeException(countArgName, "The array is too small");
            }
        }

        /// <summary>
        /// Convert a C like command line to a CLR string[]
        /// </summary>
        /// <param name="commandLine">The string to convert</param>
        /// <returns>An array of string that represent the argument passed in the command line</returns>
        public static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            string[] argv = null;

            if (!string.IsNullOrEmpty(commandLine))
            {
                IntPtr argvPointer = WindowsAPI.CommandLineToArgvW(commandLine, out argc);
                if (argvPointer == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                try
                {
                    argv = new string[argc];
                    for (int index = 0; index < argv.Length; index++)
                    {
                        IntPtr addedPtr = Marshal.ReadIntPtr(argvPointer, index * IntPtr.Size);
                        argv[index] = Marshal.PtrToStringUni(addedPtr);
                    }
                }
                finally
                {
                    // Free the memory used by the unmanaged code
                    Marshal.FreeHGlobal(argvPointer);
                }
            }

            return argv;
        }

        /// <summary>
        /// Performs an equality check over the byte arrays.
        /// </summary>
        /// <param name="b1">Byte array 1</param>
        /// <param name="b2">Byte array 2</param>
        /// <returns>True if both arrays are equal (null, empty, or same contents).</returns>
        public static bool SequenceEqual(this byte[] b1, byte[] b2)
        {
            return MemoryEquals(b1, b2);
        }

        /// <summary>
        /// Performs an equality check over the byte arrays.
        /// </summary>
        /// <param name="b1">Byte array 1</param>
        /// <param name="b2">Byte array 2</param>
        /// <returns>True if both arrays are equal (null, empty, or same contents).</returns>
        public static bool MemoryEquals(byte[] b1, byte[] b2)
        {
            if (b1 == b2)
            {
                return true; // the same, eg both null
            }

            if (b1 == null)
            {
                return b2 == null; // both must be null since same is not true
            }

            if (b2 == null)
            {
                return false; // does not match above criteria
            }

            if (b1.Length != b2.Length)
            {
                return false; // different sizes
            }

            if (b1.Length == 0)
            {
                return true; // same, but empty, which the above assertions cover
            }

            return MemoryCompare(b1, b2, new IntPtr(b1.Length)) == 0;
        }
        #endregion

        #region BitArray Methods

        /// <summary>
        /// Converts a BitArray to an array of bytes.
        /// </summary>
        /// <param name="bits">The source BitArray</param>
        /// <returns>A byte array representation of the specified BitArray</returns>
        public static byte[] ToByteArray(this BitArray bits)
        {
            var bitsAsBytes = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(bitsAsBytes, 0);
            return bitsAsBytes;
        }

        /// <summary>
        /// Converts a BitArray to a byte array, with optional parameters controlling
        /// the alignment of the bytes.
        /// </summary>
        /// <param name="bits">The BitArray to convert</param>
        /// <param name="alignBytes">
        /// True to align partial bytes left or right, (see also parameter: padLeft).
        ///
        /// False to zero extend the bytes partial bytes, or remove partial bytes, (see
        /// also parameter: padLeft)
        /// </param>
        /// <param name="padLeft">
        /// Only applies when alignBytes is true.
        ///
        /// True aligns left, padding with false bits at the beginning.
        ///
        /// False aligns right, padding with false bits at the end.
        /// </param>
        public static byte[] ToByteArray(this BitArray bits, bool alignBytes, bool padLeft)
        {
            var to = bits.Length % 8;
            if (to == 0)
            {
                return ToByteArray(bits); // no partial bytes, so don't adjust
            }

            var f = alignBytes && padLeft ? 8 - to : 0;
            var bitsAsBytes = new byte[bits.Length / 8 + 1];

            if (f != 0)
            {
                var padded = new BitArray(bits.Length + f);
                for (int i = 0; i < bits.Length; i++)
                {
                    padded[i + f] = bits[i];
                }
                bits = padded;
            }

            bits.CopyTo(bitsAsBytes, 0);
            return bitsAsBytes;
        }

        public static string ExtractFilenameFromCommandLine(string commandLine)
        {
            string filename = string.Empty;
            var param = Utilities.CommandLineToArgs(commandLine);
            if (param != null && param.Length > 1)
            {
                for (int index = 1; index < param.Length; index++)
                {
                    if (File.Exists(param[index]))
                    {
                        filename = param[index];
                        break;
                    }
                }
            }

            return filename;
        }

        #endregion

        private static readonly Regex s_regexGuid = new Regex("^[A-Fa-f0-9]{32}$|^({|\\()?[A-Fa-f0-9]{8}-([A-Fa-f0-9]{4}-){3}[A-Fa-f0-9]{12}(}|\\))?$|^({)?[0xA-Fa-f0-9]{3,10}(, {0,1}[0xA-Fa-f0-9]{3,6}){2}, {0,1}({)([0xA-Fa-f0-9]{3,4}, {0,1}){7}[0xA-Fa-f0-9]{3,4}(}})$", RegexOptions.Compiled);

        private static readonly Regex s_isNumericRegex = new Regex("^[0-9]+$");

        /// <summary>
        /// Verify if a string is a Guid or not.
        /// Remarks: This method accepts strings formated with hyphens ('-'), surrounded (no other special char) by brackets ('{', '}', '(' or ')'),
        /// such as:
        /// '400493EB-7585-444D-B8F9-2D6CEBC61267'
        /// '400493EB7585444DB8F92D6CEBC61267'
        /// '{400493EB-7585-444D-B8F9-2D6CEBC61267}'
        /// '(400493EB-7585-444D-B8F9-2D6CEBC61267)'
        /// The first two example formats are standard Guid textual representations. The rest are used in configuration entities and visual studio projects.
        /// </summary>
        /// <param name="guid">The string to check.</param>
        /// <returns>True if the param 'guid' matches one of the string formats above.</returns>
        public static bool IsGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }
            bool isGuid = s_regexGuid.IsMatch(guid);
            if(isGuid)
            {
                // And the first and last characters must match:
                // <hex>
                // {<hex>}
                // (<hex>)
                char firstChar = guid[0];
                char lastChar = guid[guid.Length - 1];
                if(firstChar == '{')
                {
                    isGuid = lastChar == '}';
                }
                else if(firstChar == '(')
                {
                    isGuid = lastChar == ')';
                }
            }
            return isGuid;
        }

        /// <summary>
        /// Tries do determine if a file is binary or not
        /// </summary>
        /// <param name="fileName">Complete path of the file to check</param>
        /// <returns>
        /// true if the file is binary
        /// false if the file is text
        /// </returns>
        public static bool IsBinary(string fileName)
        {
            //read the first 1024 data in the file, convert it to a string, convert it to
            //an encoded text, and then compare with the original file. if they do not match,
            //it is a binary file
            return !IsText(fileName);
        }

        public static System.Reflection.ImageFileMachine GetPortableExecutableFormat(string filenme)
        {
            using (FileStream fs = new FileStream(filenme, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                fs.Seek(60, SeekOrigin.Begin);
                int peloc = br.ReadInt32();

                fs.Seek(peloc, SeekOrigin.Begin);
                uint peHead = br.ReadUInt32();

                if (peHead != 0x00004550) // "PE\0\0", little-endian
                {
                    throw new Exception("Can't find PE header");
                }

                switch (br.ReadUInt16())
                {
                    case 0x014c: return ImageFileMachine.I386;
                    case 0x8664: return ImageFileMachine.AMD64;
                    case 0x0200: return ImageFileMachine.IA64;
                    default: throw new Exception("Unknown executable format");
                }
            }
        }

        public static bool IsPortableExecutable(string filename)
        {
            bool result = false;

            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    char[] header = new char[2];
                    int nbReads = sr.Read(header, 0, 2);
                    if (nbReads == 2)
                    {
                        result = ((header[0] == 'M') && (header[1] == 'Z'));
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Tries do determine if a file is plain ascii or not
        /// </summary>
        /// <param name="fileName">Complete path of the file to check</param>
        /// <returns>
        /// true if the file is plain ascii
        /// false if the file is not
        /// </returns>
        public static bool IsText(string fileName)
        {
            Encoding encodingDetected;
            return IsText(fileName, 1024, out encodingDetected);
        }

        /// <summary>
        /// Tries do determine if a file is plain ascii or not
        /// </summary>
        /// <param name="fileName">Complete path of the file to check</param>
        /// <param name="windowSize">Number of byte to read in the file</param>
        /// <param name="encoding">Encoding of the file</param>
        /// <returns>
        /// true if the file is text
        /// false if the file is binary
        /// </returns>
        public static bool IsText(string fileName, int windowSize, out Encoding encoding)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                byte[] buffer = new byte[windowSize];
                char[] endOfWindow = new char[windowSize];
                bool isEquals = true;

                int iRead = fs.Read(buffer, 0, buffer.Length);
                fs.Seek(0, SeekOrigin.Begin); //Reset position so that streamReader read the right data

                // Test encoding :
                if ((buffer[0] == 0xef) && (buffer[1] == 0xbb) && (buffer[2] == 0xbf))
                    encoding = Encoding.UTF8;
                else if ((buffer[0] == 0xfe) && (buffer[1] == 0xff))
                    encoding = Encoding.BigEndianUnicode;
                else if ((buffer[0] == 0) && (buffer[1] == 0) && (buffer[2] == 0xfe) && (buffer[3] == 0xff))
                    encoding = Encoding.UTF32;
                else if ((buffer[0] == 0x2b) && (buffer[1] == 0x2f) && (buffer[2] == 0x76))
                    encoding = Encoding.UTF7;
                else
                    encoding = Encoding.Default;

                using (StreamReader sr = new StreamReader(fs))
                    sr.Read(endOfWindow, 0, endOfWindow.Length);

                // Convert the chars to bytes
                using (MemoryStream ms = new MemoryStream())
                using (StreamWriter sw = new StreamWriter(ms, encoding))
                {
                    sw.Write(endOfWindow);
                    sw.Flush();
                    byte[] temp = ms.GetBuffer();
                    for (int i = 0; i < iRead && isEquals; i++)
                        isEquals = temp[i] == buffer[i];
                }

                return isEquals;
            }
        }

        /// <summary>
        /// Converts a key into a character.
        /// </summary>
        /// <param name="key">Key to convert</param>
        /// <returns>The character of the new key</returns>
        public static string ConvertKeyToString(Key key)
        {
            //
            // Retrieve the virtual key for the key
            //
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);

            //
            // Retrieve the scan code for the virtual key
            //
            uint scanCode = WindowsAPI.MapVirtualKey((uint)virtualKey, (uint)0);

            //
            // Retrieve the keyboard state
            //
            byte[] keybordState = new byte[256];
            WindowsAPI.GetKeyboardState(keybordState);

            //
            // Convert the virtual and scan codes into a character
            //
            string result = string.Empty;
            StringBuilder stringBuilder = new StringBuilder(2);
            int success = WindowsAPI.ToUnicode((uint)virtualKey, scanCode, keybordState, stringBuilder, stringBuilder.Capacity, 0);
            if (success > 0)
            {
                result = stringBuilder.ToString();
            }

            return result; // Return an empty string if an error occured
        }

        /// <summary>
        /// Convert a Key value to a char.
        /// </summary>
        public static char ConvertKeyToChar(Key key)
        {
            char res = '\0';
            String strRes = ConvertKeyToString(key);
            if (!string.IsNullOrEmpty(strRes))
            {
                res = strRes[0];
            }

            return res;
        }

        /// <summary>
        /// determines whether an object represents an integer value type
        /// </summary>
        public static bool IsInteger(object value)
        {
            if (value == null)
            {
                return false;
            }

            System.Type type = value.GetType();
            return IsInteger(type);
        }

        /// <summary>
        /// determines if a type is an integer value type
        /// </summary>
        public static bool IsInteger(System.Type type)
        {
            if (type.IsEnum)
            {
                return false;
            }

            TypeCode typeCode = System.Type.GetTypeCode(type);
            if (
                (typeCode == TypeCode.Byte) ||
                (typeCode == TypeCode.SByte) ||
                (typeCode == TypeCode.Int16) ||
                (typeCode == TypeCode.UInt16) ||
                (typeCode == TypeCode.Int32) ||
                (typeCode == TypeCode.UInt32) ||
                (typeCode == TypeCode.Int64) ||
                (typeCode == TypeCode.UInt64)
              )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Test if a string is composed entirely from integer characters.
        /// </summary>
        /// <param name="input">
        /// The string to test.
        /// </param>
        /// <returns>true if the string consists entirely of integer characters, false otherwise.</returns>
        public static bool IsNumeric(string input) 
        {
            return s_isNumericRegex.IsMatch(input);
        }

        /// <summary>
        /// determines if an object represents a numeric integer or floating point value type
        /// </summary>
        public static bool IsNumeric(object value)
        {
            if (value == null)
            {
                return false;
            }

            System.Type type = value.GetType();
            return IsNumeric(type);
        }

        /// <summary>
        /// determines if an type represents a character, numeric integer or floating point type
        /// </summary>
        public static bool IsNumeric(System.Type type)
        {
            if (type.IsEnum)
            {
                return false;
            }

            TypeCode typeCode = System.Type.GetTypeCode(type);
            if (
                (typeCode == TypeCode.Char) ||
                (typeCode == TypeCode.Byte) ||
                (typeCode == TypeCode.SByte) ||
                (typeCode == TypeCode.Int16) ||
                (typeCode == TypeCode.UInt16) ||
                (typeCode == TypeCode.Int32) ||
                (typeCode == TypeCode.UInt32) ||
                (typeCode == TypeCode.Int64) ||
                (typeCode == TypeCode.UInt64) ||
                (typeCode == TypeCode.Double) ||
                (typeCode == TypeCode.Single)
              )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Look for a window by specifying its title and send him the specified message
        /// </summary>
        public static bool BroadcastMessage(string in_strWindowTitle, int in_nMessage)
        {
            return BroadcastMessage(null, in_strWindowTitle, in_nMessage, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Look for a window by specifying its class and its title, then send him the specified message
        /// </summary>
        public static bool BroadcastMessage(string in_strClassName, string in_strWindowTitle, int in_nMessage, IntPtr wParam, IntPtr lParam)
        {
            //
            // FindWindow should find the first toplevel window - lets see what we get
            //
            IntPtr hWnd = (IntPtr)0;
            if ((hWnd = WindowsAPI.FindWindowEx(IntPtr.Zero, hWnd, in_strClassName, in_strWindowTitle)) == IntPtr.Zero)
            {
                return false;
            }

            //
            // FindWindowEx will locate all toplevel windows, we just need to hook it up
            // and let the OS do the legwork...
            //
            while (hWnd != IntPtr.Zero)
            {
                WindowsAPI.PostMessage(hWnd, in_nMessage, wParam, lParam);
                hWnd = WindowsAPI.FindWindowEx(IntPtr.Zero, hWnd, in_strClassName, in_strWindowTitle);
            }

            return true;
        }

        /// <summary>
        /// The function checks whether a rectangle lies partly or wholly outside the screen. If so, this function
        /// moves the rectangle to make it visible on the screen.
        /// </summary>
        /// <param name="rectBounds">Rectangle to check.</param>
        /// <returns>Updated rectangle.</returns>
        public static Rectangle EnsureInScreen(Rectangle rectBounds)
        {
            Rectangle rectResult = rectBounds;

            Point ptMaxScreen = new Point();
            Point ptMinScreen = new Point();

            foreach (Screen scrCurrent in Screen.AllScreens)
            {
                Rectangle rectCurrent = scrCurrent.Bounds;
                if (rectCurrent.X < ptMinScreen.X)
                {
                    ptMinScreen.X = rectCurrent.X;
                }

                if (rectCurrent.Y < ptMinScreen.Y)
                {
                    ptMinScreen.Y = rectCurrent.Y;
                }

                if (rectCurrent.Bottom > ptMaxScreen.Y)
                {
                    ptMaxScreen.Y = rectCurrent.Bottom;
                }

                if (rectCurrent.Right > ptMaxScreen.X)
                {
                    ptMaxScreen.X = rectCurrent.Right;
                }
            }

            if (rectResult.Left < ptMinScreen.X)
            {
                rectResult.X = ptMinScreen.X;
            }

            if (rectResult.Top < ptMinScreen.Y)
            {
                rectResult.Y = ptMinScreen.Y;
            }

            if (rectResult.Right > ptMaxScreen.X)
            {
                rectResult.X -= rectResult.Right - ptMaxScreen.X;
            }

            if (rectResult.Bottom > ptMaxScreen.Y)
            {
                rectResult.Y -= rectResult.Bottom - ptMaxScreen.Y;
            }

            return rectResult;
        }

        private const int EM_LINEINDEX = 0xBB;
        private const int EM_LINEFROMCHAR = 0xC9;

        /// <summary>
        /// Get the caret position (line number & column number) in the specified Windows TextBox.
        /// </summary>
        /// <param name="tbTextbox">Textbox to enquire.</param>
        /// <param name="nLineNumber">Line number.</param>
        /// <param name="nColumnNumber">Column number.</param>
        public static void GetTextboxInfo(TextBoxBase tbTextbox, out int nLineNumber, out int nColumnNumber)
        {
            // Retrieve the caret position
            nLineNumber = WindowsAPI.SendMessage(tbTextbox.Handle, EM_LINEFROMCHAR, tbTextbox.SelectionStart, 0);
            int nLineIndex = WindowsAPI.SendMessage(tbTextbox.Handle, EM_LINEINDEX, nLineNumber, 0);
            nColumnNumber = tbTextbox.SelectionStart - nLineIndex;
        }

        /// <summary>
        /// Set the caret position (line number & column number) in the specified Windows TextBox.
        /// </summary>
        /// <param name="tbTextbox">Textbox to enquire.</param>
        /// <param name="nLineNumber">Line number.</param>
        /// <param name="nColumnNumber">Column number.</param>
        public static void SetTextboxInfo(TextBoxBase tbTextbox, int nLineNumber, int nColumnNumber)
        {
            // Calculate the index of the first character of the line to select
            int nLineIndex = WindowsAPI.SendMessage(tbTextbox.Handle, EM_LINEINDEX, nLineNumber, 0);
            tbTextbox.SelectionStart = nLineIndex + nColumnNumber;
        }

        /// <summary>
        /// Convert a byte array into a String
        /// </summary>
        public static string BinaryToString(byte[] abyData)
        {
            if (abyData == null)
            {
                return "";
            }

            return ToHexString(abyData);
        }

        /// <summary>
        /// Convert a meaningful textual byte string into a byte array
        /// </summary>
        public static byte[] StringToBinary(string strData)
        {
            return FromHexString(strData);
        }

        /// <summary>
        /// Convert a C# ReportAlignment into Windows Draw Flags
        /// </summary>
        /// <param name="eAlign">C# ReportAlignment</param>
        /// <returns>Windows GDI Draw flags</returns>
        public static TextFormatFlags ConvertAlignment(ContentAlignment eAlign)
        {
            TextFormatFlags eFlags = TextFormatFlags.Default;

            if ((eAlign & ContentAlignment.BottomCenter) == ContentAlignment.BottomCenter)
            {
                eFlags |= TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter;
            }

            if ((eAlign & ContentAlignment.BottomLeft) == ContentAlignment.BottomLeft)
            {
                eFlags |= TextFormatFlags.Bottom;
            }

            if ((eAlign & ContentAlignment.BottomRight) == ContentAlignment.BottomRight)
            {
                eFlags |= TextFormatFlags.Bottom | TextFormatFlags.Right;
            }

            if ((eAlign & ContentAlignment.MiddleCenter) == ContentAlignment.MiddleCenter)
            {
                eFlags |= TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
            }

            if ((eAlign & ContentAlignment.MiddleLeft) == ContentAlignment.MiddleLeft)
            {
                eFlags |= TextFormatFlags.VerticalCenter;
            }

            if ((eAlign & ContentAlignment.MiddleRight) == ContentAlignment.MiddleRight)
            {
                eFlags |= TextFormatFlags.Right | TextFormatFlags.VerticalCenter;
            }

            if ((eAlign & ContentAlignment.TopCenter) == ContentAlignment.TopCenter)
            {
                eFlags |= TextFormatFlags.HorizontalCenter;
            }

            if ((eAlign & ContentAlignment.TopLeft) == ContentAlignment.TopLeft)
            {
                eFlags |= TextFormatFlags.Default;
            }

            if ((eAlign & ContentAlignment.TopRight) == ContentAlignment.TopRight)
            {
                eFlags |= TextFormatFlags.Right;
            }

            return eFlags;
        }

        /// <summary>
        /// Convert a C# ReportAlignment into Windows Draw Flags
        /// </summary>
        /// <param name="oSF">Current StringFormat column</param>
        /// <param name="eAlign">C# ReportAlignment</param>
        public static void ConvertAlignment(ref StringFormat oSF, ContentAlignment eAlign)
        {
            if ((eAlign & ContentAlignment.BottomCenter) == ContentAlignment.BottomCenter)
            {
                oSF.Alignment = StringAlignment.Center;
                oSF.LineAlignment = StringAlignment.Far;
            }

            if ((eAlign & ContentAlignment.BottomLeft) == ContentAlignment.BottomLeft)
            {
                oSF.Alignment = StringAlignment.Near;
                oSF.LineAlignment = StringAlignment.Far;
            }

            if ((eAlign & ContentAlignment.BottomRight) == ContentAlignment.BottomRight)
            {
                oSF.Alignment = StringAlignment.Far;
                oSF.LineAlignment = StringAlignment.Far;
            }

            if ((eAlign & ContentAlignment.MiddleCenter) == ContentAlignment.MiddleCenter)
            {
                oSF.Alignment = StringAlignment.Center;
                oSF.LineAlignment = StringAlignment.Center;
            }

            if ((eAlign & ContentAlignment.MiddleLeft) == ContentAlignment.MiddleLeft)
            {
                oSF.Alignment = StringAlignment.Near;
                oSF.LineAlignment = StringAlignment.Center;
            }

            if ((eAlign & ContentAlignment.MiddleRight) == ContentAlignment.MiddleRight)
            {
                oSF.Alignment = StringAlignment.Far;
                oSF.LineAlignment = StringAlignment.Center;
            }

            if ((eAlign & ContentAlignment.TopCenter) == ContentAlignment.TopCenter)
            {
                oSF.Alignment = StringAlignment.Center;
                oSF.LineAlignment = StringAlignment.Near;
            }

            if ((eAlign & ContentAlignment.TopLeft) == ContentAlignment.TopLeft)
            {
                oSF.Alignment = StringAlignment.Near;
                oSF.LineAlignment = StringAlignment.Near;
            }

            if ((eAlign & ContentAlignment.TopRight) == ContentAlignment.TopRight)
            {
                oSF.Alignment = StringAlignment.Far;
                oSF.LineAlignment = StringAlignment.Near;
            }
        }

        /// <summary>
        /// Remove accentuated chars from a string. Ex: 'é'TO 'e'
        /// </summary>
        /// <param name="strInput">Input string</param>
        /// <returns>StrInput without accentuated chars</returns>
        public static string RemoveDiacritics(string strInput)
        {
            string strFormD = strInput.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            for (int ich = 0; ich < strFormD.Length; ich++)
            {
                char ch = strFormD[ich];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(ch);
                }
            }
            return (sb.ToString());
        }

        public static bool IsBufferEquals(byte[] a, byte[] b)
        {
            return MemoryEquals(a, b);
        }

        public static BitmapImage ConvertBitmapToBitmapImage(Bitmap bmp)
        {
            return ConvertBitmapToBitmapImage(bmp, false);
        }

        public static BitmapImage ConvertBitmapToBitmapImage(Bitmap bmp, bool useJpegEncoder)
        {
            BitmapImage image = new BitmapImage();

            try
            {
                MemoryStream ms = new MemoryStream();
                if (useJpegEncoder)
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                else
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                }
                ms.Position = 0;
                image.BeginInit();
                image.StreamSource = ms;
                image.EndInit();
            }
            catch (Exception)
            { }

            return image;
        }

        public static byte[] ConvertBitmapImageToByteArray(BitmapSource bmp)
        {
            byte[] buffer = null;
            try
            {
                if (bmp != null)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bmp));
                        encoder.Save(ms);
                        ms.Flush();
                        buffer = ms.ToArray();
                    }
                }
            }
            catch (Exception)
            { }

            return buffer;
        }

        public static Bitmap ConvertBitmapImageToBitmap(BitmapSource bmp)
        {
            return ConvertBitmapImageToBitmap(bmp, false);
        }

        public static Bitmap ConvertBitmapImageToBitmap(BitmapSource bmp, bool useJpegEncoder)
        {
            Bitmap image = null;

            try
            {
                MemoryStream ms = new MemoryStream();
                {
                    BitmapEncoder jpegEncoder;
                    if (useJpegEncoder)
                    {
                        jpegEncoder = new JpegBitmapEncoder
                        {
                            QualityLevel = 80
                        };
                    }
                    else
                    {
                        jpegEncoder = new PngBitmapEncoder();
                    }

                    jpegEncoder.Frames.Add(BitmapFrame.Create(bmp));
                    jpegEncoder.Save(ms);
                    image = new Bitmap(ms);
                }
            }
            catch (Exception)
            { }

            return image;
        }

        public static Bitmap ConvertBitmapImageToBitmap(BitmapImage bmp)
        {
            return ConvertBitmapImageToBitmap(bmp, false);
        }

        public static Bitmap ConvertBitmapImageToBitmap(BitmapImage bmp, bool useJpegEncoder)
        {
            Bitmap image = null;

            try
            {
                MemoryStream ms = new MemoryStream();
                {
                    BitmapEncoder encoder;
                    if (useJpegEncoder)
                    {
                        encoder = new JpegBitmapEncoder();
                    }
                    else
                    {
                        encoder = new PngBitmapEncoder();
                    }

                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    encoder.Save(ms);
                    image = new Bitmap(ms);
                }
            }
            catch (Exception)
            { }

            return image;
        }

        public static PixelFormat ConvertPixelFormat(System.Windows.Media.PixelFormat sourceFormat)
        {
            if (sourceFormat == PixelFormats.Indexed8)
            {
                return PixelFormat.Format8bppIndexed;
            }

            if (sourceFormat == PixelFormats.Bgr24)
            {
                return PixelFormat.Format24bppRgb;
            }

            if (sourceFormat == PixelFormats.Bgra32)
            {
                return PixelFormat.Format32bppArgb;
            }

            if (sourceFormat == PixelFormats.Bgr32)
            {
                return PixelFormat.Format32bppRgb;
            }

            return PixelFormat.Undefined;
        }

        public static System.Windows.Media.PixelFormat ConvertPixelFormat(PixelFormat sourceFormat)
        {
            switch (sourceFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    {
                        return PixelFormats.Indexed8;
                    }
                case PixelFormat.Format24bppRgb:
                    {
                        return PixelFormats.Bgr24;
                    }
                case PixelFormat.Format32bppArgb:
                    {
                        return PixelFormats.Bgra32;
                    }
                case PixelFormat.Format32bppRgb:
                    {
                        return PixelFormats.Bgr32;
                    }
            }

            return PixelFormats.Default;
        }

        public static WriteableBitmap RenderWriteableBitmap(Visual visual, Size size)
        {
            if (visual == null)
            {
                return null;
            }

            RenderTargetBitmap renderTarget = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(visual);

            WriteableBitmap wb = new WriteableBitmap(renderTarget);
            renderTarget.Freeze();
            wb.Freeze();

            return wb;
        }
        
        public static Screen GetScreenFromLocation(int x, int y)
        {
            return GetScreenFromLocation((double)x, (double)y);
        }

        public static Screen GetScreenFromLocation(double x, double y)
        {
            var screen = Screen.PrimaryScreen;
            if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue || double.IsNaN(x) || double.IsNaN(y))
            {
                return screen;
            }

            foreach (Screen currentScreen in Screen.AllScreens)
            {
                if (currentScreen.Bounds.Contains(Convert.ToInt32(x), Convert.ToInt32(y)))
                {
                    screen = currentScreen;
                    break;
                }
            }

            return screen;
        }

        /// <summary>
        /// Removes the quotation marks surrounding the value.
        /// </summary>
        /// <param name="value">The value that should be processed.</param>
        /// <returns>string without quotation marks</returns>
        public static string RemoveQuotationMarks(string value)
        {
            if (null == value)
            {
                return null;
            }

            int length = value.Length;

            if (length < 2)
            {
                return value;
            }
            else if (value[0] == '"' && value[length - 1] == '"')
            {
                return value.Substring(1, length - 2);
            }
            else
            {
                return value;
            }
        }
       
        /// <summary>
        /// General purpose, non-extensible, ToString function for array types.
        /// </summary>
        /// <param name="source">
        /// Array to print.
        /// </param>
        /// <returns>
        /// A string representing the array. The source elements are separated by commas.
        /// The method calls elements ToString method for its textual representation.
        /// </returns>
        public static string ToString<T>(T[] source)
        {
            return ToString<T>(source, "{ ", ", ", " }");
        }

        /// <summary>
        /// General purpose, non-extensible, ToString function for array types.
        /// </summary>
        /// <param name="source">
        /// Array to print.
        /// </param>
        /// <param name="beginning">
        /// The string to prepend to the source content.
        /// </param>
        /// <param name="separator">
        /// The separator string to inserted between each elements.
        /// </param>
        /// <param name="ending">
        /// The string to append to the source content.
        /// </param>
        /// <returns>
        /// A string representing the array.
        /// The method calls elements ToString method for its textual representation.
        /// </returns>
        public static string ToString<T>(T[] source, string beginning, string separator, string ending)
        {
            StringBuilder builder = new StringBuilder();

            bool isFirst = true;
            builder.Append(beginning);
            foreach (T element in source)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    builder.Append(separator);
                }

                builder.Append(element.ToString());
            }

            builder.Append(ending);

            return builder.ToString();
        }

        public static bool TypedEquals<T>(T a, T b) where T : IEquatable<T>
        {
            return LantedorEqualityComparer<T>.Default.Equals(a, b);
        }

        #region GetCurrentProcessBinariesPath()
        private static readonly string s_safeExecutingPath = System.IO.Path.GetDirectoryName(new Uri((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).CodeBase).LocalPath);

        /// <summary>
        /// Returns the path of the file.
        /// Remarks: GetExecutingAssembly() returns different results depending on whether the current thread is called from native C++ code (HostApplication) or managed C# code (any SDK application).
        /// <see cref="Assembly.GetEntryAssembly"/>
        /// </summary>
        /// <returns>The phydical directory of the current process binaries</returns>
        public static string GetCurrentProcessBinariesPath()
        {
            return s_safeExecutingPath;
        }
        #endregion

        /// <summary>
        /// Determines whether the specified collections are equal.
        /// </summary>
        /// <param name="expected">The expected.</param>
        /// <param name="actual">The actual.</param>
        /// <param name="comparer">The comparer.</param>
        public static bool Equals<T>(IReadOnlyCollection<T> expected, IReadOnlyCollection<T> actual, IEqualityComparer<T> comparer = null)
        {
            var expectedBytes = (object)expected as byte[];
            var actualBytes = (object)actual as byte[];

            // take a fast path if we get a pair of byte arrays
            if (expectedBytes != null && actualBytes != null)
            {
                return Utilities.MemoryEquals(expectedBytes, actualBytes);
            }

            if (expected == null || actual == null || (expected.Count != actual.Count))
            {
                return false;
            }

            if (comparer == null)
            {
                comparer = LantedorEqualityComparer<T>.Default;
            }

            using (IEnumerator<T> enumerator = expected.GetEnumerator())
            using (IEnumerator<T> iterator = actual.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (!iterator.MoveNext())
                    {
                        return false;
                    }

                    if (!comparer.Equals(enumerator.Current, iterator.Current))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static byte[] FromHexString(this string hex)
        {
            if (hex.Length == 0)
                return EmptyArray.Empty<byte>();

            var bytes = new byte[hex.Length / 2];
            if (hex.Length % 2 != 0) { throw new ArgumentException("Invalid hex string"); }

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(HexCharToNumber(hex[i * 2 + 1]) | HexCharToNumber(hex[i * 2]) << 4);
            }

            return bytes;
        }

        private static int HexCharToNumber(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            throw new ArgumentException("Invalid hex char: " + c);
        }

        private static readonly char[] s_lowerHexChars = "0123456789abcdef".ToCharArray();
        private static readonly char[] s_upperHexChars = "0123456789ABCDEF".ToCharArray();

        public static string ToHexString(byte[] bytes, bool upperCase = true)
        {
            return ToHexString(bytes, 0, bytes.Length, upperCase);
        }

        public static string ToHexString(this byte[] bytes, int offset, int count, bool upperCase = true)
        {
            if (count == 0)
                return "";

            var hexChars = upperCase ? s_upperHexChars : s_lowerHexChars;
            var hex = new StringBuilder(count * 2);
            for (int i = 0; i < count; i++)
            {
                var b = bytes[offset + i];
                hex.Append(hexChars[b >> 4]);
                hex.Append(hexChars[b & 0x0F]);
            }

            return hex.ToString();
        }

        public static bool HasCustomAttribute<TAttr>(this ICustomAttributeProvider reflectionObject, bool inherit = false) where TAttr : Attribute
        {
            return HasCustomAttribute(reflectionObject, typeof(TAttr), inherit);
        }

        public static bool HasCustomAttribute(this ICustomAttributeProvider reflectionObject, Type t, bool inherit = false)
        {
            var asMemberInfo = reflectionObject as MemberInfo;
            if (asMemberInfo != null)
            {
                // GetCustomAttributes on a MemberInfo never throws because of a module dependency issue, which is
                // a significant performance bonus.
                return asMemberInfo.GetCustomAttribute(t, inherit) != null;
            }

            return reflectionObject.GetCustomAttributes(t, inherit).Any();
        }
    }
}
#endregion
