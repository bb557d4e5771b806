/*
 * Wraps a sequence so that callers see only IEnumerable<T> and cannot cast it back to the
 * collection behind it.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lantedor
{
    public sealed class EncapsulatedEnumerable<T> : IEnumerable<T>
    {
        private readonly IEnumerable<T> m_enumerable;

        public EncapsulatedEnumerable(IEnumerable<T> enumerable)
        {
            m_enumerable = enumerable;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_enumerable.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
