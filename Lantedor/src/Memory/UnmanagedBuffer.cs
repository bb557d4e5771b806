/*
 * Carves one block of unmanaged memory from Marshal.AllocHGlobal into equal slices and hands each
 * out as an UnmanagedBuffer holding its pointer and length. GetSlice first reuses slices queued by
 * Free, then advances a bump pointer through the untouched part of the block, and fails once
 * neither source has one left. Dispose frees the whole block at once, so every slice pointer
 * becomes invalid together. Static helpers keep allocators either registered by name for lookup or
 * in an anonymous list, where matching sizes are taken out and later put back for reuse. One
 * static lock guards both registries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Memory
{
    /// <summary>
    /// A slice: Offset points into its allocator's block and Length equals that allocator's slice
    /// size. It owns no memory of its own.
    /// </summary>
    public sealed class UnmanagedBuffer : IUnmanagedBuffer
    {
        /// <summary>
        /// The allocator that created this unmanaged buffer.
        /// </summary>
        private readonly UnmanagedBufferAllocator m_allocator;

        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <value>The length.</value>
        public int Length { get; private set; }

        /// <summary>
        /// Gets the offset.
        /// </summary>
        /// <value>The offset.</value>
        public IntPtr Offset { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnmanagedBuffer"/> class.
        /// </summary>
        /// <param name="allocator">The allocator.</param>
        /// <param name="length">The length.</param>
        /// <param name="offset">The offset.</param>
        internal UnmanagedBuffer(UnmanagedBufferAllocator allocator, int length, IntPtr offset)
        {
            // Kept so Free can hand this same object back to the allocator that carved it.
            m_allocator = allocator;
            Length = length;
            Offset = offset;
        }

        /// <summary>
        /// Returns this instance to its allocator for later reuse.
        /// </summary>
        public void Free()
        {
            // Queues this same object for a later GetSlice without clearing its bytes, so the next
            // taker sees the previous user's data and the caller must stop using the pointer after
            // Free. Once the allocator is disposed, Free has no effect.
            m_allocator.PushBack(this);
        }
    }

    /// <summary>
    /// GetSlice, PushBack and Dispose take no lock, so concurrent use of one allocator needs
    /// outside synchronization; only the static registries are locked.
    /// </summary>
    public class UnmanagedBufferAllocator : IDisposable
    {
        /// <summary>
        /// List of current instances keyed by their name.
        /// </summary>
        private static readonly Dictionary<string, UnmanagedBufferAllocator> InstanceByName;

        /// <summary>
        /// List of anonymous instances.
        /// </summary>
        private static readonly List<UnmanagedBufferAllocator> AnonymousInstances;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILogger Logger;

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private static readonly object SyncRoot;

        /// <summary>
        /// Keeps a track of all available slices (<see cref="UnmanagedBuffer"/>).
        /// </summary>
        private readonly Queue<IUnmanagedBuffer> m_availableSlices;

        /// <summary>
        /// The size of a slice. All slices have this size.
        /// </summary>
        private readonly int m_sliceSize;
        
        /// <summary>
        /// The current offset to the next available memory.
        /// </summary>
        private IntPtr m_currentMemoryOffset;

        /// <summary>
        /// The allocated memory offset.
        /// </summary>
        private IntPtr m_originalOffset;



        /// <summary>
        /// A counter of the amount of memory allocated. Used with ptr to determine whether we are out of bound or not.
        /// We keep this value to avoid making expensive computations based on our ptr to know if we are going out of bound.
        /// Calling the release on all unmanaged buffer will return this counter to zero.
        /// </summary>
        private int m_easilyComputableOffset;

        /// <summary>
        /// Indicates whether or not the allocator is disposed.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// The default allocator key.
        /// </summary>
        private const string DefaultAllocatorKey = "defaultAllocator";

        /// <summary>
        /// Initializes the <see cref="UnmanagedBufferAllocator"/> class.
        /// </summary>
        static UnmanagedBufferAllocator()
        {
            // Every static is set here before any static helper runs, so SyncRoot exists before
            // the first lock on it.
            SyncRoot = new object();
            InstanceByName = new Dictionary<string, UnmanagedBufferAllocator>();
            AnonymousInstances = new List<UnmanagedBufferAllocator>();
            Logger = GlobalLogManager.GetClassLogger(typeof(UnmanagedBufferAllocator));
        }

        /// <summary>
        /// Gets the size of the memory allocated by this allocator.
        /// </summary>
        /// <value>The size.</value>
        public int Size { get; private set; }
        
        /// <summary>
        /// Gets the number of slices allocated by this allocator.
        /// </summary>
        /// <value>The number of slices.</value>
        public int SliceCount { get { return Size / m_sliceSize; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnmanagedBufferAllocator"/> class.
        /// </summary>
        /// <param name="numberOfSlice">The number of slice.</param>
        /// <param name="sliceSize">Size of the slice.</param>
        public UnmanagedBufferAllocator(int numberOfSlice, int sliceSize)
        {
            // Total bytes: 4 slices of 1024 give 4096. The product is computed in int.
            Size = numberOfSlice*sliceSize;
            // One native allocation serves all slices. Only Dispose or the finalizer releases it;
            // Free never does.
            m_originalOffset = Marshal.AllocHGlobal(Size);
            m_currentMemoryOffset = m_originalOffset;
            // Byte count handed out from the bump pointer; it and m_currentMemoryOffset always
            // advance together in GetSlice.
            m_easilyComputableOffset = 0;
            m_sliceSize = sliceSize;
            m_availableSlices = new Queue<IUnmanagedBuffer>();
        }

        #region Public Methods

        /// <summary>
        /// Gets an unmanaged buffer.
        /// </summary>
        /// <param name="unmanagedBuffer">The unmanaged buffer instance.</param>
        /// <returns><see langword="true"/> if the buffer was obtained successfully; otherwise, <see langword="false"/>.</returns>
        public bool GetSlice(out IUnmanagedBuffer unmanagedBuffer)
        {
            // A disposed allocator has no memory left, so it reports failure with a null buffer.
            if (m_isDisposed)
            {
                unmanagedBuffer = null;
                return false;
            }

            // Freed slices are reused first, in the order they were freed, before any untouched
            // memory is used.
            if (m_availableSlices.Count > 0)
            {
                unmanagedBuffer = m_availableSlices.Dequeue();
                return true;
            }

            // Example with 4 slices of 1024 bytes: the test compares 3072 with the bytes already
            // handed out. Hand-outs at 0, 1024, 2048 and 3072 pass, and the fifth call, at 4096,
            // fails; with an empty queue, false means every slice is out.
            if (Size - m_sliceSize < m_easilyComputableOffset)
            {
                // No longer has memory. Due to the fact that we do not want
                // to compute the offset at each iteration, we use an easily computable value (integer),
                // resulting in a small approximation in which if the first branch of the if statement
                // is taken, we might miss a small margin of available memory (the size of a slice).
                // We can accept such a risk as the returnable data is usable as is.
                unmanagedBuffer = null;
                return false;
            }

            // The new slice starts at the current pointer, and then the pointer and the byte
            // counter both move past it by one slice.
            unmanagedBuffer = new UnmanagedBuffer(this, m_sliceSize, m_currentMemoryOffset);
            m_currentMemoryOffset = Offset(m_currentMemoryOffset, m_sliceSize);
            m_easilyComputableOffset += m_sliceSize;
            return true;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Reached through UnmanagedBuffer.Free. After Dispose, returned slices are dropped since
        /// the memory behind them is already freed.
        /// </summary>
        internal void PushBack(UnmanagedBuffer slice)
        {
            //If this buffer is no longer valid
            if (m_isDisposed)
            {
                return;
            }
            if (slice == null)
            {
                return;
            }
            m_availableSlices.Enqueue(slice);
        }
#endregion

        #region Private Methods

        /// <summary>
        /// Returns the pointer value of src with the specified offset applied.
        /// </summary>
        /// <param name="src">The pointer to use.</param>
        /// <param name="offset">The offset to apply to the original pointer.</param>
        /// <returns>The new pointer.</returns>
        /// <exception cref="NotSupportedException">When the architectur can't be
        /// identified.</exception>
        private static IntPtr Offset(IntPtr src, int offset)
        {
            // Pointer arithmetic at the process's pointer width: ToInt32 in 32-bit processes and
            // ToInt64 in 64-bit ones. For example, a pointer 0x1000 offset by 1024 gives 0x1400.
            switch (IntPtr.Size)
            {
                case 4: return new IntPtr(src.ToInt32() + offset);
                case 8: return new IntPtr(src.ToInt64() + offset);
                default: throw new NotSupportedException("Invalid IntPtr size :" + IntPtr.Size);
            }
        }

        /// <summary>
        /// Validates that all buffers are unloaded.
        /// </summary>
        private bool HasAllBuffers()
        {
            return m_availableSlices.Count == SliceCount;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Indicates whether or not the disposal was
        /// invoked by the finalizer, or privately.</param>
        private void Dispose(bool disposing)
        {
            // Tries disposing if not yet done so.
            if (m_isDisposed) { return; }
            // Set before any release work, so a second call, from Dispose or from the finalizer,
            // returns at once.
            m_isDisposed = true;

            // Releases the *unmanaged* resource.
            if (m_originalOffset != IntPtr.Zero)
            {
                // Freed on both paths because the finalizer must release unmanaged memory too;
                // slices still held now point at freed memory.
                Marshal.FreeHGlobal(m_originalOffset);
                m_originalOffset = IntPtr.Zero;
            }

            // Releases the *managed* resource.
            if (disposing)
            {
                // The managed queue is touched only on explicit disposal, not from the finalizer.
                m_availableSlices.Clear();
                m_currentMemoryOffset = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases unmanaged resources and performs other
        /// cleanup operations before the allocator is reclaimed
        /// by garbage collection.
        /// </summary>
        ~UnmanagedBufferAllocator()
        {
            Dispose(false);
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Creates a new instance of the <see cref="UnmanagedBufferAllocator"/> class
        /// and stores it to the static list of instances for later reuse.
        /// </summary>
        /// <param name="key">The allocator key.</param>
        /// <param name="numberOfSlices">The number of slice.</param>
        /// <param name="sliceSize">Size of a slice.</param>
        /// <returns>A new instance of an unmanaged buffer allocator.</returns>
        public static UnmanagedBufferAllocator CreateAllocator(string key, int numberOfSlices, int sliceSize)
        {
            // A null or empty key becomes DefaultAllocatorKey, so unnamed requests share a single
            // registry entry.
            string name = GetAllocatorName(key);
            lock (SyncRoot)
            {
                // Always builds a new allocator. The indexer assignment replaces any allocator
                // already under the name, and the replaced one is not disposed here.
                var allocator = new UnmanagedBufferAllocator(numberOfSlices, sliceSize);

                // Add the allocator to the static pool
                InstanceByName[name] = allocator;

                // Log a trace message
                Logger.Debug?.Trace(
                    "Created an allocater for key {0} ({1} slices of {2} for a total of {3})",
                    name,
                    numberOfSlices,
                    sliceSize,
                    new FileSize(numberOfSlices * sliceSize));

                return allocator;
            }
        }

        /// <summary>
        /// Gets the memory pool with the specified key.
        /// </summary>
        /// <param name="key">The unique key of the memory pool to retrieve.</param>
        /// <returns>The allocator with the specified key if any; otherwise, <see langword="null"/>.</returns>
        public static UnmanagedBufferAllocator GetAllocator(string key)
        {
            // Lookup only: it never creates an allocator, and an unknown name yields null.
            string name = GetAllocatorName(key);
            UnmanagedBufferAllocator instance;
            lock (SyncRoot)
            {
                InstanceByName.TryGetValue(name, out instance);
            }

            // Log a trace message
            Logger.Debug?.Trace("Requested allocator {0}: {1}", key, instance != null ? "Exist" : "Doesn't exist.");

            return instance;
        }

        /// <summary>
        /// Removes and retrieve a nameless allocator with the specified sliceSize and number of slices.
        /// </summary>
        /// <param name="numberOfSlices">The number of slice.</param>
        /// <param name="sliceSize">Size of a slice.</param>
        /// <returns>A new or existing nameless allocator.</returns>
        public static UnmanagedBufferAllocator GetAnonymousAllocator(int numberOfSlices, int sliceSize)
        {
            UnmanagedBufferAllocator result;
            lock (SyncRoot)
            {
                // Both slice size and count must match: 8 slices of 512 do not satisfy a request
                // for 4 slices of 1024, although the totals are equal.
                int index = AnonymousInstances.FindIndex(allocator => allocator.m_sliceSize == sliceSize && allocator.SliceCount == numberOfSlices);
                if (index != -1)
                {
                    result = AnonymousInstances[index];
                    // Removed from the list so two callers never receive the same allocator at
                    // once; it comes back only through ReturnAnonymousAllocator.
                    AnonymousInstances.RemoveAt(index);

                    // Log a trace message
                    Logger.Debug?.Trace(
                        "Requested allocator of {0} slices of {1} for a total of {2}. Found one. " +
                        "{3} Allocator(s) remaining.",
                        numberOfSlices,
                        sliceSize,
                        new FileSize(numberOfSlices * sliceSize),
                        AnonymousInstances.Count);

                }
                else
                {
                    // A newly built allocator is not added to the list here; it joins the list
                    // only when it is returned.
                    result = new UnmanagedBufferAllocator(numberOfSlices, sliceSize);

                    // Log a trace message
                    Logger.Debug?.Trace(
                        "Requested allocator of {0} slices of {1} for a total of {2}. " +
                        "Did not found one. {3} Allocator(s) remaining.",
                        numberOfSlices,
                        sliceSize,
                        new FileSize(numberOfSlices * sliceSize),
                        AnonymousInstances.Count);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns back to the anonymous pool a nameless allocator.
        /// </summary>
        /// <param name="anonymousAllocator">The anonymous allocator.</param>
        public static void ReturnAnonymousAllocator(UnmanagedBufferAllocator anonymousAllocator)
        {
            lock (SyncRoot)
            {
                // Added as is, with its queued slices and bump pointer unchanged, so the next
                // taker inherits that slice state.
                AnonymousInstances.Add(anonymousAllocator);

                // Log a trace message
                Logger.Debug?.Trace(
                    "Returned an allocator of {0} slices of {1} for a total of {2}. " +
                    "{3} Allocator(s) remaining.",
                    anonymousAllocator.SliceCount,
                    anonymousAllocator.Size/ anonymousAllocator.SliceCount,
                    new FileSize(anonymousAllocator.Size),
                    AnonymousInstances.Count);
            }
        }

        #endregion

        /// <summary>
        /// Gets the name of the allocator.
        /// </summary>
        /// <param name="key">The allocator key.</param>
        /// <returns>If <paramref name="key"/> isn't null or empty, returns
        /// <paramref name="key"/>; otherwise, returns a default allocator name.</returns>
        private static string GetAllocatorName(string key)
        {
            return !string.IsNullOrEmpty(key) ? key : DefaultAllocatorKey;
        }

        #region Debug
        [Diagnostics.Logging.DebugMethod]
        private static string UnmanagedBufferAllocatorStatistics()
        {
            // Lists both registries under the static lock, giving each allocator's slice count,
            // slice size and total size.
            var sb = new System.Text.StringBuilder();

            lock (SyncRoot)
            {
                sb.AppendLine("{0} instances by name.", InstanceByName.Count);
                foreach (var item in InstanceByName)
                {
                    UnmanagedBufferAllocator allocator = item.Value;
                    sb.AppendLine(
                        "{0}: {1} slices of {2} for a total of {3}",
                        item.Key, 
                        allocator.SliceCount,
                        allocator.Size/allocator.SliceCount,
                        new FileSize(allocator.Size));
                }
                sb.AppendLine();
                sb.AppendLine("{0} anonymous instances", AnonymousInstances.Count);
                int itemIndex = 0;
                foreach (UnmanagedBufferAllocator allocator in AnonymousInstances)
                {
                    sb.AppendLine(
                        "{0}: {1} slices of {2} for a total of {3}",
                        itemIndex++,
                        allocator.SliceCount,
                        allocator.Size / allocator.SliceCount,
                        new FileSize(allocator.Size));
                }
            }

            return sb.ToString();
        }
        #endregion

    }
}
