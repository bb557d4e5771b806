/*
 * Value-equality tuples: Group<T> wraps an array of any length, while the two-, three- and
 * four-item forms hold fixed fields. Each form compares items position by position with
 * LantedorEqualityComparer<T>.Default. Each builds its hash code by multiplying the running hash
 * by 397 and XOR-ing in the next item's hash, with null counting as 0. The == and != operators go
 * through the static object.Equals, which handles null operands before calling the overridden
 * Equals(object).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lantedor.Utils;

namespace Lantedor.Collections
{
    /// <summary>
    /// Items returns the very array given to the constructor, which is stored without copying.
    /// Writes to that array, through Items or by the caller, therefore change this group's equality
    /// and hash code.
    /// </summary>
    public class Group<T> : IEquatable<Group<T>>, IEnumerable<T>
    {
        private readonly T[] m_items;

        public T this[int index] => m_items[index];

        public int Count => m_items.Length;

        public T[] Items => m_items;

        /// <summary>
        /// With params, Group&lt;int&gt;(1, 2) builds a new two-element array, while passing an
        /// existing array uses that array directly. An explicit null array throws
        /// ArgumentNullException.
        /// </summary>
        public Group(params T[] items)
        {
            if (items == null) throw new ArgumentNullException("items");

            m_items = items;
        }

        #region Equality methods

        public bool Equals(Group<T> obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;

            // Groups of different lengths are never equal, and this check also keeps the loop
            // below inside both arrays.
            if (obj.m_items.Length != m_items.Length)
                return false;

            for (int i = 0; i < m_items.Length; i++)
            {
                if (!LantedorEqualityComparer<T>.Default.Equals(obj.m_items[i], m_items[i]))
                    return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // This requires the exact type Group<T>, so an instance of a derived class is never
            // equal through this overload.
            if (obj.GetType() != typeof(Group<T>)) return false;
            return Equals((Group<T>)obj);
        }

        public override int GetHashCode()
        {
            // Every empty group hashes to 0. For items hashing to 1 and 2, the loop gives
            // (1*397)^2 = 399; swapping them gives (2*397)^1 = 795, so item order changes the
            // hash.
            if (m_items.Length == 0)
                return 0;

            var result = m_items[0] == null ? 0 : m_items[0].GetHashCode();
            for (int i = 1; i < m_items.Length; i++)
            {
                result = (result*397) ^ (m_items[i] == null ? 0 : m_items[i].GetHashCode());
            }

            return result;
        }

        /// <summary>
        /// Equals(left, right) here is object.Equals. It returns true when both are null and false
        /// when only one is; otherwise it calls left.Equals(right) via the override.
        /// </summary>
        public static bool operator ==(Group<T> left, Group<T> right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Group<T> left, Group<T> right)
        {
            return !Equals(left, right);
        }

        #endregion

        #region IEnumerable

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_items.Length; i++)
            {
                yield return m_items[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// Fixed two-item pair. Unlike Group&lt;T&gt; it does not enumerate, and its Equals(object)
    /// compares against GetType(), so both sides must have the same runtime type.
    /// </summary>
    public class Group<T1, T2> : IEquatable<Group<T1, T2>>
    {
        private readonly T1 m_item1;
        private readonly T2 m_item2;

        public T1 Item1 => m_item1;

        public T2 Item2 => m_item2;

        public Group(T1 item1, T2 item2)
        {
            m_item1 = item1;
            m_item2 = item2;
        }

        #region Equality methods

        public bool Equals(Group<T1, T2> obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Both items must match. The && stops at the first mismatch, so Item2 is not compared
            // when Item1 differs.
            return LantedorEqualityComparer<T1>.Default.Equals(obj.m_item1, m_item1) && LantedorEqualityComparer<T2>.Default.Equals(obj.m_item2, m_item2);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Group<T1, T2>)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplication by 397 wrap on overflow instead of throwing in a
            // checked build. For item hashes 3 and 5 the result is (3*397)^5 = 1191^5 = 1186.
            unchecked
            {
                return ((m_item1 != null ? m_item1.GetHashCode() : 0) * 397) ^ (m_item2 != null ? m_item2.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Group<T1, T2> left, Group<T1, T2> right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Group<T1, T2> left, Group<T1, T2> right)
        {
            return !Equals(left, right);
        }

        #endregion
    }

    /// <summary>
    /// Three-item form using the same equality and hashing scheme as the pair, with the hash folded
    /// one more time for Item3.
    /// </summary>
    public class Group<T1, T2, T3> : IEquatable<Group<T1, T2, T3>>
    {
        private readonly T1 m_item1;
        private readonly T2 m_item2;
        private readonly T3 m_item3;

        public T1 Item1 => m_item1;

        public T2 Item2 => m_item2;

        public T3 Item3 => m_item3;

        public Group(T1 item1, T2 item2, T3 item3)
        {
            m_item1 = item1;
            m_item2 = item2;
            m_item3 = item3;
        }

        #region Equality methods

        public bool Equals(Group<T1, T2, T3> obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return LantedorEqualityComparer<T1>.Default.Equals(obj.m_item1, m_item1) && LantedorEqualityComparer<T2>.Default.Equals(obj.m_item2, m_item2) && LantedorEqualityComparer<T3>.Default.Equals(obj.m_item3, m_item3);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Group<T1, T2, T3>)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash folds left to right, so Item1's hash is multiplied by 397 twice. Items
                // hashing to 1, 0 and 0 give 397*397 = 157609.
                var hashCode = (m_item1 != null ? m_item1.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (m_item2 != null ? m_item2.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (m_item3 != null ? m_item3.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Group<T1, T2, T3> left, Group<T1, T2, T3> right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Group<T1, T2, T3> left, Group<T1, T2, T3> right)
        {
            return !Equals(left, right);
        }

        #endregion
    }

    /// <summary>
    /// Four-item form using the same scheme, where each extra item adds one more multiply-and-XOR
    /// step.
    /// </summary>
    public class Group<T1, T2, T3, T4> : IEquatable<Group<T1, T2, T3, T4>>
    {
        private readonly T1 m_item1;
        private readonly T2 m_item2;
        private readonly T3 m_item3;
        private readonly T4 m_item4;

        public T1 Item1 => m_item1;

        public T2 Item2 => m_item2;

        public T3 Item3 => m_item3;

        public T4 Item4 => m_item4;

        public Group(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            m_item1 = item1;
            m_item2 = item2;
            m_item3 = item3;
            m_item4 = item4;
        }

        #region Equality methods

        public bool Equals(Group<T1, T2, T3, T4> obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Items are compared in order from 1 to 4, and the first mismatch ends the comparison.
            return LantedorEqualityComparer<T1>.Default.Equals(obj.m_item1, m_item1) && LantedorEqualityComparer<T2>.Default.Equals(obj.m_item2, m_item2) && LantedorEqualityComparer<T3>.Default.Equals(obj.m_item3, m_item3) && LantedorEqualityComparer<T4>.Default.Equals(obj.m_item4, m_item4);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Group<T1, T2, T3, T4>)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (m_item1 != null ? m_item1.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (m_item2 != null ? m_item2.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (m_item3 != null ? m_item3.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (m_item4 != null ? m_item4.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Group<T1, T2, T3, T4> left, Group<T1, T2, T3, T4> right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Group<T1, T2, T3, T4> left, Group<T1, T2, T3, T4> right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
