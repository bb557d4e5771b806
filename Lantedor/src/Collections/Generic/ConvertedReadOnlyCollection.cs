/*
 * Wraps an existing collection so it reads as a collection of converted items, applying the
 * conversion each time an item is read rather than building a new collection. Three base wrappers
 * cover read-only generic, mutable generic and non-generic inputs. Each list variant adds indexed
 * access by casting the stored input back to a list type. Each wrapper enumerates with a struct
 * enumerator over the input's own enumerator, and every mutating member throws
 * InvalidOperationException. The ReadOnlyConvertAll extensions choose the wrapper: an empty input
 * gives EmptyArray.Empty, a list input a list wrapper, anything else a collection wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Utils;

namespace Lantedor.Collections.Generic
{
    /// <summary>
    /// Count and every item come straight from InputCollection, so nothing is cached. Converted
    /// values are recomputed on each read, and the wrapper follows any later change seen through
    /// the input.
    /// </summary>
    public class ConvertedReadOnlyCollection<TIn, TOut> : IReadOnlyCollection<TOut>, ICollection<TOut>
    {
        public int Count => InputCollection.Count;

        /// <summary>
        /// Called once per item read, either through the enumerator's Current or through the list
        /// indexer; its results are not stored.
        /// </summary>
        protected Func<TIn, TOut> Conversion { get; }

        public IReadOnlyCollection<TIn> InputCollection { get; }

        public bool IsReadOnly => true;

        /// <summary>
        /// Linear scan that converts each input item in turn and stops at the first one equal to
        /// item under the default equality comparer.
        /// </summary>
        bool ICollection<TOut>.Contains(TOut item)
        {
            foreach (TOut o in this)
                if (EqualityComparer<TOut>.Default.Equals(o, item))
                    return true;
            return false;
        }

        /// <summary>
        /// Writes converted items in enumeration order starting at arrayIndex. The array needs room
        /// for Count items past that index, or the array indexer throws.
        /// </summary>
        public void CopyTo(TOut[] array, int arrayIndex)
        {
            foreach (TOut o in this)
                array[arrayIndex++] = o;
        }

        /// <summary>
        /// The explicit interface versions box the public struct enumerator. A foreach over the
        /// concrete type binds to the public GetEnumerator and avoids that.
        /// </summary>
        IEnumerator<TOut> IEnumerable<TOut>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The input is stored by reference, not copied, so the wrapper stays tied to it for its
        /// whole life.
        /// </summary>
        public ConvertedReadOnlyCollection(IReadOnlyCollection<TIn> inputs, Func<TIn, TOut> conversion)
        {
            Guard.ArgumentNotNull(inputs, nameof(inputs));
            Guard.ArgumentNotNull(conversion, nameof(conversion));
            InputCollection = inputs;
            Conversion = conversion;
        }

        /// <summary>Enumerator for the <see cref="ConvertedReadOnlyCollection{TIn, TOut}"/> class.</summary>
        public struct Enumerator : IEnumerator<TOut>
        {
            /// <summary>
            /// Kept only to reach Conversion, which is applied to the current input item on demand.
            /// </summary>
            private readonly ConvertedReadOnlyCollection<TIn, TOut> m_col;
            /// <summary>
            /// The input's own enumerator. MoveNext, Reset and Dispose pass straight through to it,
            /// so position and end of sequence come entirely from the input.
            /// </summary>
            private readonly IEnumerator<TIn> m_enumerator;

            public Enumerator(ConvertedReadOnlyCollection<TIn, TOut> col)
            {
                m_col = col;
                m_enumerator = col.InputCollection.GetEnumerator();
            }

            public void Dispose()
            {
                m_enumerator.Dispose();
            }

            public bool MoveNext()
            {
                return m_enumerator.MoveNext();
            }

            /// <summary>
            /// Reset is forwarded as is. Iterator-method enumerators, for example, throw
            /// NotSupportedException there.
            /// </summary>
            public void Reset()
            {
                m_enumerator.Reset();
            }

            /// <summary>
            /// Runs the conversion on every read of Current, so reading it twice for one item
            /// converts twice and may give two distinct objects.
            /// </summary>
            public TOut Current => m_col.Conversion(m_enumerator.Current);

            object IEnumerator.Current => Current;
        }

        /// <summary>
        /// Returns the struct itself, so foreach on the concrete type allocates no enumerator
        /// object.
        /// </summary>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// The mutating ICollection members are explicit and throw, while IsReadOnly reports true.
        /// </summary>
        void ICollection<TOut>.Add(TOut item)
        {
            throw new InvalidOperationException();
        }

        void ICollection<TOut>.Clear()
        {
            throw new InvalidOperationException();
        }

        bool ICollection<TOut>.Remove(TOut item)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>Version of the collection that uses a mutable collection as input.</summary>
    public class ConvertedNonReadOnlyCollection<TIn, TOut> : IReadOnlyCollection<TOut>, ICollection<TOut>
    {
        /// <summary>
        /// Count follows the mutable input. Adding to it or removing from it changes this wrapper's
        /// Count and contents at once, while the wrapper itself still reports IsReadOnly and
        /// rejects edits.
        /// </summary>
        public int Count => InputCollection.Count;

        protected Func<TIn, TOut> Conversion { get; }

        /// <summary>
        /// Protected and typed as ICollection. The list subclass hides it with an IList-typed
        /// property so it can index.
        /// </summary>
        protected ICollection<TIn> InputCollection { get; }

        public bool IsReadOnly => true;

        public ConvertedNonReadOnlyCollection(ICollection<TIn> inputs, Func<TIn, TOut> conversion)
        {
            Guard.ArgumentNotNull(inputs, nameof(inputs));
            Guard.ArgumentNotNull(conversion, nameof(conversion));
            InputCollection = inputs;
            Conversion = conversion;
        }

        IEnumerator<TOut> IEnumerable<TOut>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        bool ICollection<TOut>.Contains(TOut item)
        {
            foreach (TOut o in this)
                if (EqualityComparer<TOut>.Default.Equals(o, item))
                    return true;
            return false;
        }

        public void CopyTo(TOut[] array, int arrayIndex)
        {
            foreach (TOut o in this)
                array[arrayIndex++] = o;
        }

        void ICollection<TOut>.Add(TOut item)
        {
            throw new InvalidOperationException();
        }

        void ICollection<TOut>.Clear()
        {
            throw new InvalidOperationException();
        }

        bool ICollection<TOut>.Remove(TOut item)
        {
            throw new InvalidOperationException();
        }

        /// <summary>Enumerator for the <see cref="ConvertedNonReadOnlyCollection{TIn, TOut}"/> class.</summary>
        public struct Enumerator : IEnumerator<TOut>
        {
            private readonly ConvertedNonReadOnlyCollection<TIn, TOut> m_col;
            private readonly IEnumerator<TIn> m_enumerator;

            public Enumerator(ConvertedNonReadOnlyCollection<TIn, TOut> col)
            {
                m_col = col;
                // The enumerator comes from the mutable input, so a change to that input during
                // enumeration is handled by the input enumerator's own rules. A List<T>
                // enumerator, for example, throws on the next MoveNext after the list changes.
                m_enumerator = col.InputCollection.GetEnumerator();
            }

            public void Dispose()
            {
                m_enumerator.Dispose();
            }

            public bool MoveNext()
            {
                return m_enumerator.MoveNext();
            }

            public void Reset()
            {
                m_enumerator.Reset();
            }

            public TOut Current => m_col.Conversion(m_enumerator.Current);

            object IEnumerator.Current => Current;
        }
    }

    /// <summary>Version of the collection that uses a non-generic Collection / IEnumerable.</summary>
    public class NonGenericConvertedReadOnlyCollection<TOut> : IReadOnlyCollection<TOut>, ICollection<TOut>
    {
        /// <summary>
        /// Items arrive as object and are handed to the conversion uncast, so any cast or unboxing
        /// to TOut happens inside the conversion delegate.
        /// </summary>
        public int Count => InputCollection.Count;

        protected Func<object, TOut> Conversion { get; }

        protected ICollection InputCollection { get; }

        public bool IsReadOnly => true;

        public NonGenericConvertedReadOnlyCollection(ICollection inputs, Func<object, TOut> conversion)
        {
            Guard.ArgumentNotNull(inputs, nameof(inputs));
            Guard.ArgumentNotNull(conversion, nameof(conversion));
            InputCollection = inputs;
            Conversion = conversion;
        }

        IEnumerator<TOut> IEnumerable<TOut>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        bool ICollection<TOut>.Contains(TOut item)
        {
            foreach (TOut o in this)
                if (EqualityComparer<TOut>.Default.Equals(o, item))
                    return true;
            return false;
        }

        public void CopyTo(TOut[] array, int arrayIndex)
        {
            foreach (TOut o in this)
                array[arrayIndex++] = o;
        }

        void ICollection<TOut>.Add(TOut item)
        {
            throw new InvalidOperationException();
        }

        void ICollection<TOut>.Clear()
        {
            throw new InvalidOperationException();
        }

        bool ICollection<TOut>.Remove(TOut item)
        {
            throw new InvalidOperationException();
        }

        /// <summary>Enumerator for the <see cref="NonGenericConvertedReadOnlyCollection{TOut}"/> class.</summary>
        public struct Enumerator : IEnumerator<TOut>
        {
            private readonly NonGenericConvertedReadOnlyCollection<TOut> m_col;
            private readonly IEnumerator m_enumerator;

            public Enumerator(NonGenericConvertedReadOnlyCollection<TOut> col)
            {
                m_col = col;
                m_enumerator = col.InputCollection.GetEnumerator();
            }

            /// <summary>
            /// A non-generic IEnumerator need not implement IDisposable, so it is disposed only
            /// when it does.
            /// </summary>
            public void Dispose()
            {
                (m_enumerator as IDisposable)?.Dispose();
            }

            public bool MoveNext()
            {
                return m_enumerator.MoveNext();
            }

            public void Reset()
            {
                m_enumerator.Reset();
            }

            public TOut Current => m_col.Conversion(m_enumerator.Current);

            object IEnumerator.Current => Current;
        }
    }

    /// <inheritdoc />
    public class ConvertedReadOnlyList<TIn, TOut> : ConvertedReadOnlyCollection<TIn, TOut>, IReadOnlyList<TOut>, IList<TOut>
    {
        /// <inheritdoc />
        public new IReadOnlyList<TIn> InputCollection => (IReadOnlyList<TIn>)base.InputCollection;

        /// <summary>
        /// Counts positions while enumerating and returns the first index whose converted item
        /// matches, or -1 when none does. Every item up to the match is converted once.
        /// </summary>
        int IList<TOut>.IndexOf(TOut item)
        {
            int num = 0;
            foreach (TOut o in this)
            {
                if (LantedorEqualityComparer<TOut>.Default.Equals(o, item))
                    return num;
                ++num;
            }
            return -1;
        }

        /// <inheritdoc />
        public TOut this[int index]
        {
            // Converts only the item at index, so indexed access costs one conversion and no
            // enumeration. A bad index fails in the input list's indexer.
            get => Conversion(InputCollection[index]);
            // The setter exists only to satisfy IList<TOut> and always throws.
            set => throw new InvalidOperationException();
        }

        /// <inheritdoc />
        public ConvertedReadOnlyList(IReadOnlyList<TIn> inputs, Func<TIn, TOut> conversion)
            : base(inputs, conversion)
        {
        }

        void IList<TOut>.Insert(int index, TOut item)
        {
            throw new InvalidOperationException();
        }

        void IList<TOut>.RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }
    }

    /// <inheritdoc />
    public class ConvertedNonReadOnlyList<TIn, TOut> : ConvertedNonReadOnlyCollection<TIn, TOut>, IReadOnlyList<TOut>, IList<TOut>
    {
        /// <inheritdoc />
        public new IList<TIn> InputCollection => (IList<TIn>)base.InputCollection;

        int IList<TOut>.IndexOf(TOut item)
        {
            int num = 0;
            foreach (TOut o in this)
            {
                if (LantedorEqualityComparer<TOut>.Default.Equals(o, item))
                    return num;
                ++num;
            }
            return -1;
        }

        /// <inheritdoc />
        public TOut this[int index]
        {
            // InputCollection here is the IList<TIn> view. Its cast holds because the constructor
            // accepts only an IList<TIn>. Indexing reads the mutable input's current element.
            get => this.Conversion(this.InputCollection[index]);
            set => throw new InvalidOperationException();
        }

        /// <inheritdoc />
        public ConvertedNonReadOnlyList(IList<TIn> inputs, Func<TIn, TOut> conversion)
            : base(inputs, conversion)
        {
        }

        void IList<TOut>.Insert(int index, TOut item)
        {
            throw new InvalidOperationException();
        }

        void IList<TOut>.RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>Version of the collection that uses a non-generic Collection / IEnumerable.</summary>
    public class NonGenericConvertedReadOnlyList<TOut> : NonGenericConvertedReadOnlyCollection<TOut>, IReadOnlyList<TOut>, IList<TOut>
    {
        /// <inheritdoc />
        public new IList InputCollection => (IList)base.InputCollection;

        int IList<TOut>.IndexOf(TOut item)
        {
            int num = 0;
            // The cast makes foreach use the boxed interface enumerator instead of the public
            // struct; both yield the same converted items.
            foreach (TOut o in (IEnumerable<TOut>)this)
            {
                if (LantedorEqualityComparer<TOut>.Default.Equals(o, item))
                    return num;
                ++num;
            }
            return -1;
        }

        /// <inheritdoc />
        public TOut this[int index]
        {
            // The element at index is passed to the conversion as object, just as the base
            // collection does during enumeration.
            get => this.Conversion(this.InputCollection[index]);
            set => throw new InvalidOperationException();
        }

        /// <inheritdoc />
        public NonGenericConvertedReadOnlyList(IList inputs, Func<object, TOut> conversion)
            : base(inputs, conversion)
        {
        }

        void IList<TOut>.Insert(int index, TOut item)
        {
            throw new InvalidOperationException();
        }

        void IList<TOut>.RemoveAt(int index)
        {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Each non-empty path wraps the input without copying it, so the result tracks the input. An
    /// input that is empty at call time gets EmptyArray.Empty instead, which keeps no reference to
    /// the input and so cannot follow later additions.
    /// </summary>
    public static class ConvertedReadOnlyExtensions
    {
        public static IReadOnlyCollection<TOut> ReadOnlyConvertAll<TIn, TOut>(this IReadOnlyCollection<TIn> set, Func<TIn, TOut> transform)
        {
            Guard.ArgumentNotNull(set, nameof(set));
            // For example, a non-empty input that is also an IReadOnlyList<TIn> gets
            // ConvertedReadOnlyList with indexed access. Any other non-empty read-only collection
            // gets ConvertedReadOnlyCollection.
            return set.Count == 0
                ? EmptyArray.Empty<TOut>()
                : (set is IReadOnlyList<TIn> rol ? (IReadOnlyCollection<TOut>)new ConvertedReadOnlyList<TIn, TOut>(rol, transform) : new ConvertedReadOnlyCollection<TIn, TOut>(set, transform));
        }

        public static IReadOnlyCollection<TOut> ReadOnlyConvertAll<TIn, TOut>(this ICollection<TIn> set, Func<TIn, TOut> transform)
        {
            Guard.ArgumentNotNull(set, nameof(set));
            // Mutable input: a non-empty IList<TIn> gets the list wrapper, and other collections
            // get the plain one.
            return set.Count == 0
                ? EmptyArray.Empty<TOut>()
                : (set is IList<TIn> l
                    ? (IReadOnlyCollection<TOut>)new ConvertedNonReadOnlyList<TIn, TOut>(l, transform)
                    : new ConvertedNonReadOnlyCollection<TIn, TOut>(set, transform));
        }

        public static IReadOnlyCollection<TOut> ReadOnlyConvertAll<TOut>(this ICollection set, Func<object, TOut> transform)
        {
            Guard.ArgumentNotNull(set, nameof(set));
            // For non-generic input the same test uses IList, so a non-generic list gains indexed
            // access.
            return set.Count == 0
                ? EmptyArray.Empty<TOut>()
                : (set is IList l
                    ? (IReadOnlyCollection<TOut>)new NonGenericConvertedReadOnlyList<TOut>(l, transform)
                    : new NonGenericConvertedReadOnlyCollection<TOut>(set, transform));
        }

        public static IReadOnlyList<TOut> ReadOnlyConvertAll<TIn, TOut>(this IReadOnlyList<TIn> set, Func<TIn, TOut> transform)
        {
            // Casting the argument picks the IReadOnlyCollection overload instead of recursing
            // into this one. The cast of the result relies on that overload taking its list branch
            // for a non-empty list input.
            return (IReadOnlyList<TOut>)ReadOnlyConvertAll<TIn, TOut>((IReadOnlyCollection<TIn>)set, transform);
        }

        public static IReadOnlyList<TOut> ReadOnlyConvertAll<TIn, TOut>(this IList<TIn> set, Func<TIn, TOut> transform)
        {
            // Casting to ICollection<TIn> selects the mutable-collection overload. Its non-empty
            // list branch returns ConvertedNonReadOnlyList, which is an IReadOnlyList<TOut>.
            return (IReadOnlyList<TOut>)ReadOnlyConvertAll<TIn, TOut>((ICollection<TIn>)set, transform);
        }

        public static IReadOnlyList<TOut> ReadOnlyConvertAll<TOut>(this IList list, Func<object, TOut> transform)
        {
            // Same routing for non-generic lists, through the ICollection overload and its IList
            // branch.
            return (IReadOnlyList<TOut>)ReadOnlyConvertAll<TOut>((ICollection)list, transform);
        }

        /// <summary>
        /// A List&lt;TIn&gt; implements several of the overloaded interfaces, so calls on it bind
        /// to this exact-type overload. That routes to the mutable path, which returns the list
        /// wrapper.
        /// </summary>
        public static IReadOnlyCollection<TOut> ReadOnlyConvertAll<TIn, TOut>(this List<TIn> set, Func<TIn, TOut> transform)
        {
            return ReadOnlyConvertAll<TIn, TOut>((ICollection<TIn>)set, transform);
        }

        /// <summary>
        /// HashSet&lt;TIn&gt; likewise implements several of the overloaded interfaces. It is not
        /// an IList&lt;TIn&gt;, so the mutable path returns ConvertedNonReadOnlyCollection.
        /// </summary>
        public static IReadOnlyCollection<TOut> ReadOnlyConvertAll<TIn, TOut>(this HashSet<TIn> set, Func<TIn, TOut> transform)
        {
            return ReadOnlyConvertAll<TIn, TOut>((ICollection<TIn>)set, transform);
        }

        public static IReadOnlyCollection<TOut> ReadOnlyConvertAll<TKey, TValue, TOut>(this Dictionary<TKey, TValue> set, Func<KeyValuePair<TKey, TValue>, TOut> transform)
        {
            // Each key/value pair is handed to transform. A Dictionary is not an IList of pairs,
            // so the result is a ConvertedNonReadOnlyCollection over its live contents.
            return ReadOnlyConvertAll<KeyValuePair<TKey, TValue>, TOut>((ICollection<KeyValuePair<TKey, TValue>>)set, transform);
        }
    }
}
