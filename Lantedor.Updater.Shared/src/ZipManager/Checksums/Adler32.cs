/*
 * Keeps a running Adler-32 checksum in one 32-bit field, with the low 16 bits holding the byte sum
 * s1 and the high 16 bits holding the sum of sums s2. Reset, which the constructor also calls,
 * sets the field to 1. Each Update overload unpacks s1 and s2, adds bytes, reduces both modulo
 * 65521 and packs them back. Calls can therefore be chained over successive chunks, and Value can
 * read the result at any point.
 */
using System;

namespace Lantedor.Updater.Shared.ZipManager.Checksums
{
    /// <summary>
    /// Computes Adler32 checksum for a stream of data. An Adler32
    /// checksum is not as reliable as a CRC32 checksum, but a lot faster to
    /// compute.
    /// 
    /// The specification for Adler32 may be found in RFC 1950.
    /// ZLIB Compressed Data Format Specification version 3.3)
    /// 
    /// 
    /// From that document:
    /// 
    ///        "ADLER32 (Adler-32 checksum)
    ///         This contains a checksum value of the uncompressed data
    ///         (excluding any dictionary data) computed according to Adler-32
    ///         algorithm. This algorithm is a 32-bit extension and improvement
    ///         of the Fletcher algorithm, used in the ITU-T X.224 / ISO 8073
    ///         standard. See references [4] and [5] in Chapter 3, below)"
    /// </summary>
    public sealed class Adler32 : IChecksum
    {
        /// <summary>
        /// largest prime number less than 65536
        /// </summary>
        private const uint Base = 65521;

        /// <summary>
        /// The current checksum
        /// </summary>
        private uint m_checksum;

        /// <summary>
        /// Gets the current Adler32 value.
        /// </summary>
        public long Value
        {
            get
            {
                // Widened to long; both halves stay below 65521, so the value never exceeds 2^32 -
                // 1.
                return m_checksum;
            }
        }

        /// <summary>
        /// Creates a new instance of the Adler32 class.
        /// The checksum starts off with a value of 1.
        /// </summary>
        public Adler32()
        {
            Reset();
        }

        /// <summary>
        /// Resets the Adler32 checksum to the initial value.
        /// </summary>
        public void Reset()
        {
            // A value of 1 means s1 = 1 and s2 = 0, so the checksum of no data at all is 1.
            m_checksum = 1; // Initialize to 1
        }

        /// <summary>
        /// Updates the checksum with the bytes taken from the array.
        /// </summary>
        /// <param name="buf">
        /// buffer an array of bytes
        /// </param>
        /// <param name="off"></param>
        /// <param name="len"></param>
        public void Update(byte[] buf, int off, int len)
        {
            if (buf == null)
            {
                throw new ArgumentNullException("buf");
            }

            // Checking off + len against the buffer length keeps the loop from reading past the
            // end; a len of zero is accepted and leaves the checksum unchanged.
            if (off < 0 || len < 0 || off + len > buf.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Unpacks the current state, so each update continues from earlier calls rather than
            // starting over.
            uint s1 = m_checksum & 0xFFFF;
            uint s2 = m_checksum >> 16;

            while (len > 0)
            {
                // We can defer the modulo operation:
                // s1 maximally grows from 65521 to 65521 + 255 * 3800
                // s2 maximally grows by 3800 * median(s1) = 2090079800 < 2^31
                int n = 3800;
                // The last chunk may be shorter than 3800 bytes; for example, a len of 8000 is
                // processed as 3800, 3800 and 400.
                if (n > len)
                {
                    n = len;
                }

                len -= n;
                // The pre-decrement test runs the body exactly n times: for n = 3 it runs with n
                // at 2, 1 and 0.
                while (--n >= 0)
                {
                    s1 = s1 + (uint)(buf[off++] & 0xff);
                    s2 = s2 + s1;
                }
                // Reducing after each chunk brings both sums back below 65521 before the next
                // chunk starts, which the deferred-modulo bound above depends on.
                s1 %= Base;
                s2 %= Base;
            }

            // Repacks with s2 in the high half; both halves are below 65521, so each fits in 16
            // bits without overlapping the other.
            m_checksum = (s2 << 16) | s1;
        }

        /// <summary>
        /// Updates the checksum with the bytes taken from the array.
        /// </summary>
        /// <param name="buffer">
        /// an array of bytes
        /// </param>
        public void Update(byte[] buffer)
        {
            // Covers the whole array by delegating to the ranged overload with offset 0 and the
            // full length.
            Update(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Update the checksum with a single byte
        /// </summary>
        /// <param name="bval">
        /// Eight possible bits used, lowest byte the value
        /// </param>
        /// <remarks>
        ///  From the specification
        ///  The sum s1 is initialized to 1 instead of zero 
        ///  The Adler-32 checksum is stored as s2*65536 + s1 
        /// </remarks>
        /// <example>
        /// Compare this with the 'C' version given in the appendix of the specification.
        ///  
        /// #define BASE 65521      /* largest prime smaller than 65536 
        ///  
        /// unsigned long update_adler32(unsigned long adler, unsigned char *buf, int len)
        /// {
        /// unsigned long s1 = adler &amp; 0xffff;
        /// unsigned long s2 = (adler >> 16) &amp; 0xffff;
        /// int n;
        /// 
        /// for (n = 0; n &lt; len; n++) {
        /// s1 = (s1 + buf[n]) % BASE;
        /// s2 = (s2 + s1) % BASE;
        /// }
        /// return (s2 &lt;&lt; 16) + s1;
        /// }
        /// </example>
        public void Update(int bval)
        {
            uint s1 = (m_checksum & 0xFFFF);
            uint s2 = (m_checksum >> 16);

            // Only the low 8 bits of bval are used, so 0x141 adds 0x41; this overload reduces
            // modulo 65521 after every byte instead of deferring it.
            s1 = (s1 + ((uint)bval & 0xFF)) % Base;
            s2 = (s1 + s2) % Base;

            // Here + gives the same result as | because s1 is below 65536. Example: starting from
            // 1 and adding byte 65 gives s1 = 66 and s2 = 66, so the value becomes 66 * 65536 + 66
            // = 4325442.
            m_checksum = (s2 << 16) + s1;
        }
    }
}
