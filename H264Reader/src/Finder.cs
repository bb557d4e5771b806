/*
 * Finds a marker byte sequence in a byte array, returning the byte that follows it, or in a
 * seekable stream, returning where the marker starts. On a mismatch, the stream search uses
 * PadLeftSequence to slide its window forward only as far as a partial marker allows.
 */
using System.IO;
using System.Linq;

namespace H264Reader
{
    public class Finder
    {
        /// <summary>
        /// A return of 0 can mean either that no marker was found or that the next byte is zero, so
        /// callers check position, which is -1 unless the byte just past the marker exists.
        /// </summary>
        public static byte FindNextCommand(byte[] data, byte[] byteSequence, int offset, out int position)
        {
            position = -1;

            if (byteSequence.Length > data.Length - offset)
            {
                return 0;
            }

            for (int i = offset; i < data.Length - byteSequence.Length; i++)
            {
                if (data[i] == byteSequence[0])
                {
                    bool found = true;
                    for (int j = 1; j < byteSequence.Length; j++)
                    {
                        if (data[i + j] != byteSequence[j])
                        {
                            found = false;
                            break;
                        }
                    }
                    if (found)
                    {
                        position = i + byteSequence.Length;
                        break;
                    }
                }
            }

            if (position != -1 && position < data.Length)
            {
                return data[position];
            }

            return 0;
        }

        public static int FindPosition(Stream stream, byte[] byteSequence, int offset)
        {
            if (byteSequence.Length > stream.Length - offset)
            {
                return -1;
            }
            byte[] bytesTest = new byte[byteSequence.Length];

            // The stream must support Seek and Position; a short final read ends the search with
            // -1.
            stream.Seek(offset, SeekOrigin.Begin);
            int nBytesRead;
            while ((nBytesRead = stream.Read(bytesTest, 0, byteSequence.Length)) == byteSequence.Length)
            {
                if (byteSequence.SequenceEqual(bytesTest))
                {
                    return (int)(stream.Position - byteSequence.Length);
                }
                // go backward
                stream.Position -= (byteSequence.Length - PadLeftSequence(bytesTest, byteSequence));
            }

            return -1;
        }

        /// <summary>
        /// Returns the smallest shift at which the window's tail equals the marker's head, or the
        /// window length when no shift matches.
        /// </summary>
        private static int PadLeftSequence(byte[] bytes, byte[] seqBytes)
        {
            int i = 1;
            for (; i < bytes.Length; i++)
            {
                int nLen = bytes.Length - i;
                byte[] bytesTest = new byte[nLen];
                byte[] seqBytesTest = new byte[nLen];
                System.Array.Copy(bytes, i, bytesTest, 0, nLen);
                System.Array.Copy(seqBytes, seqBytesTest, nLen);

                if (bytesTest.SequenceEqual(seqBytesTest))
                {
                    return i;
                }
            }

            return i;
        }
    }
}
