/*
 * Reference-counts a pooled value through handles. Building a handle, either directly or through
 * Share, calls AddRef on the shared pool item. DisposeAsync marks the handle disposed and passes
 * it to the pool's ReleaseHandleAsync. The item stamps AbandonedTime whenever its count rises from
 * zero or falls back to zero, and it runs its destructor only when its own DisposeAsync is called.
 */
using System;
using System.Threading.Tasks;

namespace Lantedor.Collections
{
    /// <summary>
    /// This keyed variant keeps its own copies of the pool and the item because the base fields are
    /// private. That lets Share build another keyed handle carrying the same Key.
    /// </summary>
    internal class AddRefableHandle<TKey, T> : AddRefableHandle<T>
    {
        private readonly IAddRefablePool<T> m_pool;
        private readonly AddRefablePoolItem<T> m_poolItem;

        public TKey Key { get; private set; }

        internal AddRefableHandle(IAddRefablePool<T> pool, AddRefablePoolItem<T> poolItem, TKey key)
            : base(pool, poolItem)
        {
            m_pool = pool;
            m_poolItem = poolItem;
            Key = key;
        }

        public override AddRefableHandle<T> Share()
        {
            return new AddRefableHandle<TKey, T>(m_pool, m_poolItem, Key);
        }
    }

    public class AddRefableHandle<T>
    {
        private readonly IAddRefablePool<T> m_pool;
        private readonly AddRefablePoolItem<T> m_poolItem;
        private bool m_isDisposed;

        public T Value
        {
            get
            {
                if (m_isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return m_poolItem.Value;
            }
        }

        internal AddRefableHandle(IAddRefablePool<T> pool, AddRefablePoolItem<T> poolItem)
        {
            m_pool = pool;
            m_poolItem = poolItem;
            poolItem.AddRef();
        }

        public virtual AddRefableHandle<T> Share()
        {
            return new AddRefableHandle<T>(m_pool, m_poolItem);
        }

        /// <summary>
        /// Only the first call reaches the pool. The flag is set before the await, so a second call
        /// made during the await also returns at once.
        /// </summary>
        public async Task DisposeAsync()
        {
            if (m_isDisposed)
            {
                return;
            }

            m_isDisposed = true;
            await m_pool.ReleaseHandleAsync(this);
            GC.SuppressFinalize(this);
        }
    }

    internal class AddRefablePoolItem<T>
    {
        private readonly Func<T, Task> m_destructor;
        private int m_refCount;

        public DateTime AbandonedTime { get; private set; }

        public T Value { get; private set; }

        public AddRefablePoolItem(T value, Func<T, Task> destructor)
        {
            Value = value;
            m_destructor = destructor;
        }

        internal Task DisposeAsync()
        {
            return m_destructor(Value);
        }

        /// <summary>
        /// Going from 0 to 1 sets AbandonedTime to DateTime.MaxValue, so an item in use never looks
        /// abandoned. Release stamps the current UTC time when the count returns to 0.
        /// </summary>
        internal int AddRef()
        {
            if (++m_refCount == 1)
            {
                AbandonedTime = DateTime.MaxValue;
            }
            return m_refCount;
        }

        public int RefCount()
        {
            return m_refCount;
        }

        internal int Release()
        {
            if (--m_refCount == 0)
            {
                AbandonedTime = DateTime.UtcNow;
            }
            return m_refCount;
        }
    }
}
