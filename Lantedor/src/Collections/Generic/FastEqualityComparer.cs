using System;
using System.Collections.Generic;

namespace Lantedor.Collections.Generic
{
    /// <summary>
    /// Can't use an IEqualityComparer from a lambda. That
    /// keeps coming up from time to time.
    /// </summary>
    public sealed class FastEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> m_equals;

        private readonly Func<T, int> m_getHashCode;

        /// <param name="equals">Delegate to comparer.Equals</param>
        /// <param name="getHashCode">Delegate to comparer.GetHashCode</param>
        public FastEqualityComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
        {
            if(equals == null) { throw new ArgumentNullException(nameof(equals)); }
            if(getHashCode == null) { throw new ArgumentNullException(nameof(getHashCode)); }

            m_equals = equals;
            m_getHashCode = getHashCode;
        }

        public bool Equals(T x, T y)
        {
            return m_equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return m_getHashCode(obj);
        }
    }
}
