using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

#pragma warning disable 169

namespace Lantedor.Network
{
    /// <summary>
    ///     Represents a data bitrate.
    /// </summary>
    [DataContract]
    public struct BitRate : IComparable
    {
        /// <summary>
        ///     The number of bits in a byte.
        /// </summary>
        private const long BitsPerByte = 8;

        /// <summary>
        ///     The number of bytes in a kilobyte.
        /// </summary>
        private const double BytesPerKilobyte = 1024.0;

        /// <summary>
        ///     The number of bytes in a megabyte.
        /// </summary>
        private const double BytesPerMegabyte = BytesPerKilobyte * BytesPerKilobyte;

        /// <summary>
        ///     The number of bits in a thousand bits.
        /// </summary>
        private const double BitsPerKilobits = 1000;

        /// <summary>
        ///     The number of bits in a million bits.
        /// </summary>
        private const double BitsPerMegabits = 1e6;

        private const string RateField = "BytesPerSec";

        /// <summary>
        ///     The INTERNAL bitrate is stored as a number of bytes per second.
        /// </summary>
        [DataMember] private ulong m_nBytesPerSecond;

        /// <summary>
        ///     Gets a null rate.
        /// </summary>
        public static readonly BitRate Zero = new BitRate(0);

        /// <summary>
        ///     Gets the bytes per second.
        /// </summary>
        public ulong BytesPerSecond => m_nBytesPerSecond;

        /// <summary>
        ///     Gets the bits per second.
        /// </summary>
        public ulong BitsPerSecond => m_nBytesPerSecond * (ulong) BitsPerByte;

        /// <summary>
        ///     Gets the kbytes per second.
        /// </summary>
        public double KBytesPerSecond => (m_nBytesPerSecond / BytesPerKilobyte);

        /// <summary>
        ///     Gets the KBits per second.
        /// </summary>
        public double KBitsPerSecond => (m_nBytesPerSecond * BitsPerByte / BitsPerKilobits);

        /// <summary>
        ///     Gets the Mbits per second.
        /// </summary>
        public double MBitsPerSecond => (m_nBytesPerSecond * BitsPerByte / BitsPerMegabits);

        /// <summary>
        ///     Gets the Mbytes per second.
        /// </summary>
        public double MBytesPerSecond => (m_nBytesPerSecond / BytesPerMegabyte);

        /// <summary>
        ///     Initializes a new instance of the <see cref="BitRate" /> class.
        /// </summary>
        /// <param name="bytesPerSecond">A Bit rate expressed in bytes per second.</param>
        public BitRate(ulong bytesPerSecond)
        {
            m_nBytesPerSecond = bytesPerSecond > 0 ? bytesPerSecond : 0;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="BitRate" /> class.
        /// </summary>
        public BitRate(ulong bytes, TimeSpan deltaTime)
        {
            double seconds = deltaTime.TotalSeconds;
            if (seconds > 0)
            {
                m_nBytesPerSecond = (ulong) (bytes / seconds);
            }
            else
            {
                m_nBytesPerSecond = 0;
            }
        }

        /// <summary>
        ///     Creates a <see cref="BitRate" /> object from bits per second.
        /// </summary>
        /// <param name="bitsPerSecond">A Bit rate expressed in bits per second.</param>
        public static BitRate FromBitsPerSecond(ulong bitsPerSecond)
        {
            var rate = new BitRate();
            rate.m_nBytesPerSecond = (bitsPerSecond / (ulong) BitsPerByte);
            return rate;
        }

        /// <summary>
        ///     Creates a <see cref="BitRate" /> object from bytes per second.
        /// </summary>
        /// <param name="bytesPerSecond">A Bit rate expressed in bytes per second.</param>
        public static BitRate FromBytesPerSecond(ulong bytesPerSecond)
        {
            var rate = new BitRate();
            rate.m_nBytesPerSecond = bytesPerSecond;
            return rate;
        }

        /// <summary>
        ///     Creates a <see cref="BitRate" /> object from kilobits per second.
        /// </summary>
        /// <param name="kbitsPerSecond">A Bit rate expressed in Kbits per second.</param>
        public static BitRate FromKBitsPerSecond(double kbitsPerSecond)
        {
            var rate = new BitRate();
            rate.m_nBytesPerSecond = (ulong) (kbitsPerSecond * BitsPerKilobits / BitsPerByte);
            return rate;
        }

        /// <summary>
        ///     Creates a <see cref="BitRate" /> object from kilobytes per second.
        /// </summary>
        /// <param name="kbytesPerSecond">A Bit rate expressed in kbytes per second.</param>
        public static BitRate FromKBytesPerSecond(double kbytesPerSecond)
        {
            var rate = new BitRate();
            rate.m_nBytesPerSecond = (ulong) (kbytesPerSecond * BytesPerKilobyte);
            return rate;
        }

        /// <summary>
        ///     Creates a <see cref="BitRate" /> object from megabits per second.
        /// </summary>
        /// <param name="mbitsPerSecond">A Bit rate expressed in Mbits per second.</param>
        public static BitRate FromMBitsPerSecond(double mbitsPerSecond)
        {
            var rate = new BitRate();
            rate.m_nBytesPerSecond = (ulong) (mbitsPerSecond * BitsPerMegabits / BitsPerByte);
            return rate;
        }

        /// <summary>
        ///     Creates a <see cref="BitRate" /> object from megabytes per second.
        /// </summary>
        /// <param name="mBytesPerSecond">A Bit rate expressed in megabytes per second.</param>
        public static BitRate FromMBytesPerSecond(double mBytesPerSecond)
        {
            var rate = new BitRate();
            rate.m_nBytesPerSecond = (ulong) (mBytesPerSecond * BytesPerMegabyte);
            return rate;
        }

        /// <summary>
        ///     Tests whether obj is equal to this bit rate.
        /// </summary>
        /// <param name="obj">The object to test.</param>
        /// <returns>true if obj is equal.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            return obj is BitRate && Equals((BitRate)obj);
        }

        /// <summary>
        ///     Gets the hash code for the current bit rate instance.
        /// </summary>
        /// <returns>
        ///     A hash code, suitable for use in hashing algorithm and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            return BytesPerSecond.GetHashCode();
        }

        /// <summary>
        ///     Test whether this instance is equal to obj.
        /// </summary>
        /// <param name="other">The object to test.</param>
        /// <returns>true if obj is equal.</returns>
        public bool Equals(BitRate other)
        {
            return this == other;
        }

        /// <summary>
        ///     Convert the object to a string.
        /// </summary>
        /// <returns>The bit rate expressed in bytes per second.</returns>
        public override string ToString()
        {
            return string.Format("{0} bytes per second", BytesPerSecond);
        }

        #region IComparable Members

        /// <summary>
        ///     Implements the IComparable interface.
        ///     You can only compare against another Bitrate (obj must be of type Bitrate).
        /// </summary>
        /// <param name="obj">An object.</param>
        /// <returns>The result of the comparison of the bytes per second.</returns>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return 1;

            if (obj is BitRate)
            {
                var other = (BitRate) obj;
                return BytesPerSecond.CompareTo(other.BytesPerSecond);
            }

            throw new ArgumentException("Argument must be a BitRate.");
        }

        #endregion IComparable Members

        #region Operators

        public static BitRate operator +(BitRate lhs, BitRate rhs)
        {
            checked
            {
                var result = new BitRate();
                result.m_nBytesPerSecond = (lhs.m_nBytesPerSecond + rhs.m_nBytesPerSecond);
                return result;
            }
        }

        public static BitRate operator -(BitRate lhs, BitRate rhs)
        {
            checked
            {
                var result = new BitRate();
                result.m_nBytesPerSecond = (lhs.m_nBytesPerSecond - rhs.m_nBytesPerSecond);
                return result;
            }
        }

        public static bool operator ==(BitRate lhs, BitRate rhs)
        {
            return (lhs.BytesPerSecond == rhs.BytesPerSecond);
        }

        public static bool operator !=(BitRate lhs, BitRate rhs)
        {
            return !(lhs == rhs);
        }

        public static bool operator >(BitRate lhs, BitRate rhs)
        {
            return (lhs.BytesPerSecond > rhs.BytesPerSecond);
        }

        public static bool operator <(BitRate lhs, BitRate rhs)
        {
            return (lhs.BytesPerSecond < rhs.BytesPerSecond);
        }

        public static bool operator >=(BitRate lhs, BitRate rhs)
        {
            return (lhs.BytesPerSecond >= rhs.BytesPerSecond);
        }

        public static bool operator <=(BitRate lhs, BitRate rhs)
        {
            return (lhs.BytesPerSecond <= rhs.BytesPerSecond);
        }

        #endregion Operators
    }

    /// <summary>
    ///     Static class that contains extensions functions.
    /// </summary>
    public static class SumExtensions
    {
        #region Methods

        /// <summary>
        ///     Calculate the sum of bit rates in IEnumerable.
        /// </summary>
        /// <param name="sources">Collection of element to sum.</param>
        /// <returns>Sum of elements.</returns>
        public static BitRate Sum(this IEnumerable<BitRate> sources)
        {
            return new BitRate(
                sources.Aggregate(
                    0UL,
                    (ulong current, BitRate bitrate) => current + bitrate.BytesPerSecond));
        }

        #endregion Methods
    }
} // Lantedor.Network
