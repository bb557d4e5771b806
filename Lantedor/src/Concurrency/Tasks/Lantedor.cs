#pragma warning disable CS1591

namespace Lantedor.Concurrency.Tasks
{
    using Threading;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    //
    // Summary:
    //     Provides a base class for queues of asynchronous operations.
    //
    // Type parameters:
    //   TOperation:
    //     The type of the operations held in this queue.
    public abstract class AsyncOperationQueue<TOperation> where TOperation : IAsyncOperation
    {
        /// <summary>
        /// Gets the number of elements contained in the queue.
        /// </summary>
        public abstract int Count { get; }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the queue.
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// Gets or sets a callback that is invoked when an operation added to this queue is cancelled.
        /// </summary>
        /// <value>The callback.</value>
        public Action<TOperation> OperationCanceledCallback { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value><c>true</c> if this instance is empty; otherwise, <c>false</c>.</value>
        public virtual bool IsEmpty { get { return Count == 0; } }

        //
        // Summary:
        //     Initializes a new instance of the AsyncOperationQueue class.
        protected AsyncOperationQueue()
        {
            SyncRoot = new object();
        }

        //
        // Summary:
        //     Inserts an operation into the front of this queue.
        //
        // Parameters:
        //   operation:
        //     An operation to be inserted into the head of this queue.
        public void AddFirst(TOperation operation)
        {
            AddFirst(operation, CancellationToken.None);
        }

        //
        // Summary:
        //     Inserts an operation into the tail of this queue.
        //
        // Parameters:
        //   operation:
        //     An operation to be inserted into the tail of this queue.
        public void AddLast(TOperation operation)
        {
            AddLast(operation, CancellationToken.None);
        }

        //
        // Summary:
        //     Inserts an operation into the front of this queue.
        //
        // Parameters:
        //   operation:
        //     An operation to be inserted into the head of this queue.
        //
        //   cancellationToken:
        //     A cancellation token.
        public abstract void AddFirst(TOperation operation, CancellationToken cancellationToken);

        //
        // Summary:
        //     Inserts an operation into the tail of this queue.
        //
        // Parameters:
        //   operation:
        //     An operation to be inserted into the tail of this queue.
        //
        //   cancellationToken:
        //     A cancellation token.
        public abstract void AddLast(TOperation operation, CancellationToken cancellationToken);

        //
        // Summary:
        //     Returns the first item in this queue without removing it.
        //
        // Returns:
        //     true if an item was found; otherwise, false.
        public abstract bool TryPeekFirst(out TOperation operation);

        //
        // Summary:
        //     Removes the first item in this collection.
        //
        // Returns:
        //     Returns the first item in this queue after removing it.
        //
        // Exceptions:
        //   System.InvalidOperationException:
        //     The queue is empty.
        public TOperation TakeFirst()
        {
            if (!TryTakeFirst(out var operation)) { throw new InvalidOperationException("The queue is empty."); }
            return operation;
        }

        //
        // Summary:
        //     Removes the first item in this collection.
        //
        // Returns:
        //     true if an item was found and removed; otherwise, false.
        public abstract bool TryTakeFirst(out TOperation operation);

        //
        // Summary:
        //     Removes all operations in this queue.
        public abstract void Clear();

        //
        // Summary:
        //     Returns all operations in this queue.
        //
        // Returns:
        //     An array containing operations in this queue.
        public abstract TOperation[] ToArray();

        /// <summary>
        /// Raises the OperationCanceled event, if present.
        /// </summary>
        /// <param name="operation">The operation.</param>
        protected void RaiseOperationCanceled(TOperation operation)
        {
            try
            {
                var handler = OperationCanceledCallback;
                if (handler != null) { handler(operation); }
            }
            catch (Exception ex)
            {
                UnhandledException.OnUnhandledException(ex);
            }
        }
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Lantedor.Threading;
    using Lantedor.Threading.Tasks;

    //
    // Summary:
    //     Represents a simple queued task collection backed by a linked list.
    public class LinkedListOperationQueue<TOperation> : AsyncOperationQueue<TOperation> where TOperation : IAsyncOperation
    {
        private readonly LinkedList<TOperation> m_linkedList = new LinkedList<TOperation>();

        //
        // Summary:
        //     Gets the number of elements contained in the collection.
        public override int Count => m_linkedList.Count;

        //
        // Summary:
        //     Inserts an operation at the front of this queue.
        //
        // Parameters:
        //   operation:
        //     An operation to be inserted into the head of this queue.
        //
        //   cancellationToken:
        //     A cancellation token.
        public override void AddFirst(TOperation operation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) { CancelOperation(operation); return; }
            var node = m_linkedList.AddFirst(operation);
            if (cancellationToken.CanBeCanceled)
            {
                var registration = cancellationToken.Register(OnCanceled, node, false);
                operation.Task.ContinueWithInline(_ => registration.Dispose());
            }
        }

        //
        // Summary:
        //     Inserts an operation at the tail of this queue.
        //
        // Parameters:
        //   operation:
        //     An operation to be inserted into the tail of this queue.
        //
        //   cancellationToken:
        //     A cancellation token.
        public override void AddLast(TOperation operation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) { CancelOperation(operation); return; }
            var node = m_linkedList.AddLast(operation);
            if (cancellationToken.CanBeCanceled)
            {
                var registration = cancellationToken.Register(OnCanceled, node, false);
                operation.Task.ContinueWithInline(_ => registration.Dispose());
            }
        }

        private void CancelOperation(TOperation operation)
        {
            ActionInvoker.ThreadPool.Invoke(() =>
            {
                operation.Cancel();
                RaiseOperationCanceled(operation);
            });
        }

        //
        // Summary:
        //     Returns the first item in this collection without removing it.
        //
        // Returns:
        //     true if an item was found; otherwise, false.
        public override bool TryPeekFirst(out TOperation item)
        {
            var first = m_linkedList.First;
            if (first == null)
            {
                item = default;
                return false;
            }
            else
            {
                item = first.Value;
                return true;
            }
        }


        //
        // Summary:
        //     Removes the first item in the queue.
        //
        // Returns:
        //     true if an item was found and removed; otherwise, false.
        public override bool TryTakeFirst(out TOperation item)
        {
            var first = m_linkedList.First;
            if (first == null)
            {
                item = default;
                return false;
            }
            else
            {
                item = first.Value;
                m_linkedList.Remove(first);
                return true;
            }
        }

        //
        // Summary:
        //     Removes all the tasks in this collection.
        public override void Clear()
        {
            m_linkedList.Clear();
        }

        //
        // Summary:
        //     Returns the operations in this queue.
        //
        // Returns:
        //     An array containing operations in added to the queue.
        public override TOperation[] ToArray()
        {
            return m_linkedList.ToArray();
        }

        private void OnCanceled(object state)
        {
            var node = (LinkedListNode<TOperation>)state;
            bool invokeCancel = false;
            lock (SyncRoot)
            {
                var list = node.List as LinkedList<TOperation>;
                if (list != null)
                {
                    list.Remove(node);
                    invokeCancel = true;
                }
            }
            if (invokeCancel)
            {
                RaiseOperationCanceled(node.Value);
                node.Value.Cancel();
            }
        }
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Utils;
    using Threading;
    using Lantedor.Threading.Tasks;

    //
    // Summary:
    //     Represents an asynchronous auto-reset event.
    public sealed class AsyncAutoResetEvent : IDisposable
    {
        private class EventOperation : AsyncOperation<bool>
        {
            protected override void OnCanceled()
            {
                Cancel();
            }

            public bool Unblock()
            {
                return TrySetResult(true);
            }

            public void Cancel()
            {
                TrySetResult(false);
            }

            public void Dispose()
            {
                TrySetCanceled();
            }
        }

        private static readonly Task<bool> s_trueTask = Task.FromResult(true);
        private static readonly Task<bool> s_falseTask = Task.FromResult(false);

        private readonly AsyncOperationQueue<EventOperation> m_waiters;
        private bool m_isSet;

        //
        // Summary:
        //     Gets a value indicating whether this instance is disposed.
        public bool IsDisposed { get; private set; }

        //
        // Summary:
        //     Returns a value indicating if the event is currently set.
        //
        // Returns:
        //     Returns a value indicating if the event is set.
        public bool IsSet
        {
            get
            {
                lock (m_waiters.SyncRoot) { return m_isSet; }
            }
        }

        //
        // Summary:
        //     Initializes a new instance of the AsyncAutoResetEvent class.
        //
        // Parameters:
        //   initialState:
        //     A value indicating if the event is initially set.
        public AsyncAutoResetEvent(bool initialState = false)
        {
            m_waiters = new LinkedListOperationQueue<EventOperation>();
            m_isSet = initialState;
        }

        //
        // Summary:
        //     Waits asynchronously for the event to be signalled.
        //
        // Parameters:
        //   timeout:
        //     The maximum time to wait.
        //
        // Returns:
        //     Returns a task that completes when the event is signaled.
        public Task<bool> WaitAsync(TimeSpan timeout)
        {
            var timedCancellationSource = TimeEx.CreateTimedCancellationToken(timeout);
            var task = WaitAsync(timedCancellationSource.Token);
            task.ContinueWithInline((@_, state) => ((CancellationTokenSource)state).Dispose(), timedCancellationSource);
            return task;
        }

        //
        // Summary:
        //     Waits asynchronously for the event to be signalled.
        //
        // Parameters:
        //   cancellationToken:
        //     A cancellation token.
        //
        // Returns:
        //     Returns a task that completes when the event is signaled.
        public Task<bool> WaitAsync(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) { return s_falseTask; }

            EventOperation operation;
            lock (m_waiters.SyncRoot)
            {
                if (IsDisposed) { return s_falseTask; }

                if (m_isSet)
                {
                    m_isSet = false;
                    return s_trueTask;
                }

                operation = new EventOperation();
                m_waiters.AddLast(operation, cancellationToken);
            }
            return operation.Task;
        }

        //
        // Summary:
        //     Sets the event and releases one of the waiting completion sources or prevents
        //     the next wait operation from blocking the calling thread.
        public void Set()
        {
            EventOperation operation = null;
            lock (m_waiters.SyncRoot)
            {
                if (m_waiters.IsEmpty) { m_isSet = true; } else { operation = m_waiters.TakeFirst(); }
            }
            if (operation != null) { ThreadPool.QueueUserWorkItem(state => { if (!((EventOperation)state).Unblock()) { Set(); } }, operation); }
        }

        //
        // Summary:
        //     Resets the event's state to unsignaled.
        public void Reset()
        {
            lock (m_waiters.SyncRoot) { m_isSet = false; }
        }

        //
        // Summary:
        //     Release all resources used by this instance.
        public void Dispose()
        {
            EventOperation[] waiters;
            lock (m_waiters.SyncRoot)
            {
                if (IsDisposed) { return; }
                IsDisposed = true;
                waiters = m_waiters.ToArray();
                m_waiters.Clear();
            }
            ActionInvoker.ThreadPool.Invoke(() => { foreach (var operation in waiters) { operation.Dispose(); } });
        }
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using Collections;
    using Threading;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Lantedor.Threading.Tasks;

    /// <summary>
    /// Asynchronously write items that can be read in batches.
    /// </summary>
    /// <typeparam name="T">Item type.</typeparam>
    public class AsyncBatcher<T> : IDisposable
    {
        /// <summary>
        /// The maximum possible capacity.
        /// </summary>
        public const int MaximumCapacityLimit = int.MaxValue;

        /// <summary>
        /// Gets the queued items.
        /// </summary>
        private readonly RingBuffer<T> m_items;

        #region Synchronization

        /// <summary>
        /// Provides support for async writes.
        /// </summary>
        private readonly AsyncLock m_writeLock;

        /// <summary>
        /// Provides support for async reads.
        /// </summary>
        private readonly AsyncLock m_readLock;

        /// <summary>
        /// A flag set when this instance is disposed.
        /// </summary>
        private readonly AsyncOneTimeEvent m_disposeEvent;

        /// <summary>
        /// A semaphore that prevents reads from outrunning writes.
        /// </summary>
        private readonly AsyncSemaphore m_outSemaphore;

        /// <summary>
        /// A semaphore that prevents writes from outrunning reads.
        /// </summary>
        private readonly AsyncSemaphore m_inSemaphore;

        #endregion

        private static readonly TimeSpan MinimumTimeToWait = TimeSpan.FromMilliseconds(10);
        private DateTime m_lastReadTimestamp;

        /// <summary>
        /// Gets the queue's maximum capacity.
        /// </summary>
        /// <value>The queue's maximum capacity.</value>
        public int MaximumCapacity { get; private set; }

        /// <summary>
        /// Gets or sets the time elapsed before returning available data instead of returning a full batch.
        /// </summary>
        /// <value>The read delay.</value>
        public TimeSpan ReadDelay { get; set; }

        /// <summary>
        /// Gets or sets the maximum rate at which read.
        /// </summary>
        /// <value>The maximum read rate.</value>
        public TimeSpan MaximumReadRate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to dispose items enqueued but not returned after this instance is disposed.
        /// </summary>
        /// <value><c>true</c> to dispose items enqueued but not returned after disposal; otherwise, <c>false</c>.</value>
        public bool DisposeIgnoredItems { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncBatcher{T}"/> class.
        /// </summary>
        public AsyncBatcher(int maximumCapacity = MaximumCapacityLimit)
        {
            MaximumCapacity = maximumCapacity;
            m_items = new RingBuffer<T>(32);
            m_writeLock = new AsyncLock();
            m_readLock = new AsyncLock();
            m_disposeEvent = new AsyncOneTimeEvent();
            m_outSemaphore = new AsyncSemaphore(0, maximumCapacity);
            m_inSemaphore = new AsyncSemaphore(maximumCapacity, maximumCapacity);
            m_lastReadTimestamp = DateTime.MinValue;
        }

        /// <summary>
        /// Asynchronously enqueues an item.
        /// </summary>
        /// <param name="item">The item to enqueue.</param>
        public Task WriteAsync(T item)
        {
            return WriteAsync(new T[] { item }, 0, 1);
        }

        /// <summary>
        /// Asynchronously enqueues a series of items.
        /// </summary>
        /// <param name="items">The items to enqueue.</param>
        public Task WriteAsync(IEnumerable<T> items)
        {
            return WriteAsync(items.ToArray());
        }

        /// <summary>
        /// Asynchronously enqueues a series of items.
        /// </summary>
        /// <param name="items">The items to enqueue.</param>
        public Task WriteAsync(T[] items)
        {
            return WriteAsync(items, 0, items.Length);
        }

        /// <summary>
        /// Asynchronously enqueues a series of items.
        /// </summary>
        /// <param name="items">The items to enqueue.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public async Task WriteAsync(T[] items, int offset, int count)
        {
            if (count <= 0) { throw new ArgumentException("Value must be greater than zero.", "count"); }

            using (m_writeLock.TryLock() ?? await m_writeLock.LockAsync().NoCapture())
            {
                int totalWriteCount = 0;
                while (totalWriteCount < count)
                {
                    int writeCount = Math.Min(MaximumCapacity, count - totalWriteCount);
                    if (m_inSemaphore.MaximumCount < MaximumCapacityLimit)
                    {
                        if (!m_inSemaphore.TryTake(writeCount))
                        {
                            await m_inSemaphore.TakeAsync(writeCount).NoCapture();
                        }
                    }
                    lock (m_items)
                    {
                        if (IsDisposed)
                        {
                            if (DisposeIgnoredItems)
                            {
                                DisposeItems(items, offset + totalWriteCount, count - totalWriteCount);
                            }
                            throw new TaskCanceledException();
                        }
                        if (writeCount == 1)
                        {
                            m_items.Write(items[offset + totalWriteCount]);
                        }
                        else
                        {
                            m_items.Write(items, offset + totalWriteCount, writeCount);
                        }
                        totalWriteCount += writeCount;
                    }
                    m_outSemaphore.Release(writeCount);
                }
            }
        }

        /// <summary>
        /// Reads a batch of items, waiting for one or more items to become available.
        /// </summary>
        /// <param name="items">The item buffer.</param>
        public Task<int> ReadAsync(T[] items)
        {
            return ReadAsync(items, 0, items.Length);
        }

        /// <summary>
        /// Reads a batch of items, waiting for one or more items to become available.
        /// </summary>
        /// <param name="maxBatchSize">The maximum size of the read.</param>
        public async Task<ArraySegment<T>> ReadAsync(int maxBatchSize)
        {
            var items = new T[maxBatchSize];
            int count = await ReadAsync(items, 0, items.Length).NoCapture();
            return new ArraySegment<T>(items, 0, count);
        }

        /// <summary>
        /// Reads a batch of items into the specified offset in the item buffer, waiting for one or more items to become available.
        /// </summary>
        /// <param name="items">The item buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public async Task<int> ReadAsync(T[] items, int offset, int count)
        {
            if (count <= 0) { throw new ArgumentException("Value must be greater than zero.", "count"); }
            if (count > MaximumCapacity) { throw new ArgumentException("Value cannot be greater than MaximumCapacity", "count"); }

            var startTime = DateTime.UtcNow;
            using (m_readLock.TryLock() ?? await m_readLock.LockAsync().NoCapture())
            {
                int readCount = m_outSemaphore.TakeAllAvailable(count);
                if (readCount == 0)
                {
                    await m_outSemaphore.TakeAsync(1);
                    readCount = 1;
                    if (count > 1)
                    {
                        readCount = m_outSemaphore.TakeAllAvailable(count - 1) + 1;
                    }
                }
                int totalReadCount;
                lock (m_items)
                {
                    if (IsDisposed) { throw new TaskCanceledException(); }
                    if (readCount == 1)
                    {
                        items[offset] = m_items.Read();
                    }
                    else
                    {
                        m_items.Read(items, offset, readCount);
                    }
                    totalReadCount = readCount;
                }
                if (m_inSemaphore.MaximumCount < MaximumCapacityLimit)
                {
                    m_inSemaphore.Release(readCount);
                }
                if (totalReadCount < count)
                {
                    var extraWaitCycles = TimeSpan.Zero;
                    var now = DateTime.UtcNow;
                    if (MaximumReadRate > TimeSpan.Zero)
                    {
                        extraWaitCycles = MaximumReadRate - (now - m_lastReadTimestamp);
                    }
                    if (ReadDelay > TimeSpan.Zero)
                    {
                        var extraDelayToGetFullBatch = ReadDelay - (now - startTime);
                        if (extraDelayToGetFullBatch > extraWaitCycles)
                        {
                            extraWaitCycles = extraDelayToGetFullBatch;
                        }
                    }
                    if (extraWaitCycles >= MinimumTimeToWait)
                    {
                        int fullBatchCount = count - totalReadCount;
                        using (var delayTask = new DelayTask(extraWaitCycles))
                        {
                            var fullBatchTask = m_outSemaphore.TakeAsync(fullBatchCount);
                            var task = await Task.WhenAny(delayTask.Task, fullBatchTask, m_disposeEvent.Task).NoCapture();
                            if (task == fullBatchTask)
                            {
                                delayTask.Cancel();
                                lock (m_items)
                                {
                                    m_items.Read(items, offset + totalReadCount, fullBatchCount);
                                    totalReadCount += fullBatchCount;
                                }
                                if (m_inSemaphore.MaximumCount < MaximumCapacityLimit)
                                {
                                    m_inSemaphore.Release(fullBatchCount);
                                }
                            }
                            else if (task == delayTask.Task)
                            {
                                m_outSemaphore.Release(fullBatchCount);
                            }
                            else if (task == m_disposeEvent.Task)
                            {
                                delayTask.Cancel();
                                throw new TaskCanceledException();
                            }
                        }
                    }
                }
                m_lastReadTimestamp = DateTime.UtcNow;
                return totalReadCount;
            }
        }

        /// <summary>
        /// Disposes the items.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        private void DisposeItems(T[] items, int offset, int count)
        {
            var copy = new ArraySegment<T>(items, offset, count).ToArray();
            ActionInvoker.ThreadPool.Invoke(() =>
            {
                for (int i = 0; i < copy.Length; i++)
                {
                    copy[i].TryDispose();
                }
            });
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources. Buffered items are also disposed.
        /// </summary>
        public void Dispose()
        {
            T[] rejectedItems = null;
            lock (m_items)
            {
                if (IsDisposed) { return; }
                IsDisposed = true;
                if (DisposeIgnoredItems)
                {
                    rejectedItems = m_items.ReadAll();
                }
                else
                {
                    m_items.Clear();
                }
            }
            m_disposeEvent.Set();
            m_readLock.Dispose();
            m_writeLock.Dispose();
            m_inSemaphore.Dispose();
            m_outSemaphore.Dispose();
            if (rejectedItems != null)
            {
                for (int i = 0; i < rejectedItems.Length; i++)
                {
                    rejectedItems[i].TryDispose();
                }
            }
        }
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using Lantedor.Threading;
    using System;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Serialization;
    using System.Collections.Generic;
    using System.Linq;

    [Serializable]
    public sealed class AsyncContext : ISerializable
    {
        private Dictionary<string, object> m_items;

        public static AsyncContext Current
        {
            get
            {
                var context = (AsyncContext)CallContext.LogicalGetData("AsyncContext");
                if (context == null)
                {
                    context = new AsyncContext();
                    CallContext.LogicalSetData("AsyncContext", context);
                }
                return context;
            }
        }

        public IEnumerable<AsyncContextItem> Items
        {
            get
            {
                List<AsyncContextItem> items;
                lock (m_items)
                {
                    items = m_items.Select(kv => new AsyncContextItem(kv.Key, kv.Value)).ToList();
                }
                return items;
            }
        }

        public AsyncContext()
        {
            m_items = new Dictionary<string, object>();
        }

        private AsyncContext(SerializationInfo info, StreamingContext context)
        {
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        public object GetValue(string key)
        {
            object value;
            lock (m_items) { m_items.TryGetValue(key, out value); }
            return value;
        }

        public void SetValue(string key, object value)
        {
            lock (m_items) { m_items[key] = value; }
        }

        public void ClearValue(string key)
        {
            lock (m_items) { m_items.Remove(key); }
        }

        public class AsyncContextItem
        {
            /// <summary>
            /// Gets or sets the key.
            /// </summary>
            /// <value>The key.</value>
            public string Key { get; private set; }

            /// <summary>
            /// Gets or sets the value.
            /// </summary>
            /// <value>The value.</value>
            public object Value { get; private set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="AsyncContextItem"/> class.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <param name="value">The value.</param>
            public AsyncContextItem(string key, object value)
            {
                Key = key;
                Value = value;
            }
        }
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using Threading;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides an asynchronous mutex that can be used to protect a resource from being
    /// accessed by mutiple consumer doing asynchronous operations, or to protect a section
    /// of code that uses a resource.
    /// </summary>
    public sealed class AsyncLock : IDisposable
    {
        /// <summary>
        /// Gets a flag indicating if this instance is disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Gets a flag indicating if the lock is taken.
        /// </summary>
        public bool IsLockTaken { get; private set; }

        /// <summary>
        /// Name given to lock instance.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The queue of waiters waiting to acquire the lock.
        /// </summary>
        private readonly Queue<ILockSession> m_waiters;

        /// <summary>
        /// Gets the locking session
        /// </summary>
        private object m_activeSession;

        /// <summary>
        /// Initialized a new instance of the AsyncLock.
        /// </summary>
        /// <param name="name">The lock name.</param>
        public AsyncLock(string name = null)
        {
            m_waiters = new Queue<ILockSession>();
            Name = name ?? "";
        }

        /// <summary>
        /// Tries to acquire the lock (taken internally).
        /// </summary>
        /// <returns><c>true</c> if the lock taken; otherwise, <c>false</c>.</returns>
        private bool TryEnter()
        {
            lock (m_waiters)
            {
                if (IsDisposed || IsLockTaken)
                {
                    return false;
                }
                IsLockTaken = true;
                return true;
            }
        }

        /// <summary>
        /// Tries to acquire the lock (taken internally).
        /// </summary>
        /// <returns>A disposable used to release the lock; otherwise, <c>null</c> if it couldn't be acquired immediately.</returns>
        public IDisposable TryLock()
        {
            if (TryEnter())
            {
                var session = new TryLockSession(this);
                m_activeSession = session;
                return session;
            }
            return null;
        }

        /// <summary>
        /// Acquires the lock (taken internally).
        /// </summary>
        /// <returns>A disposable used to release the lock; otherwise, <c>null</c> if the operation was canceled.</returns>
        public Task<IDisposable> LockAsync()
        {
            ILockSession session = new LockSession(this);
            lock (m_waiters)
            {
                if (IsDisposed)
                {
                    session.Cancel(true);
                }
                else if (IsLockTaken)
                {
                    m_waiters.Enqueue(session);
                }
                else
                {
                    IsLockTaken = true;
                    m_activeSession = session;
                    session.Unblock(true);
                }
            }
            return session.Task;
        }

        /// <summary>
        /// Releases the lock session.
        /// </summary>
        private void ExitLock()
        {
            ILockSession nextWaiter = null;
            lock (m_waiters)
            {
                if (m_waiters.Count > 0)
                {
                    nextWaiter = m_waiters.Dequeue();
                }
                else
                {
                    IsLockTaken = false;
                }
                m_activeSession = nextWaiter;
            }
            if (nextWaiter != null) { nextWaiter.Unblock(false); }
        }

        /// <summary>
        /// Release all resources used by this instance and unblock any blocked thread waiting on this instance.
        /// </summary>
        public void Dispose()
        {
            List<ILockSession> waiters;
            lock (m_waiters)
            {
                if (IsDisposed) { return; }
                IsDisposed = true;
                waiters = m_waiters.ToList();
            }
            ActionInvoker.ThreadPool.Invoke(() => { foreach (var waiter in waiters) { waiter.Cancel(true); } });
        }

        /// <summary>
        /// Provides a simple lock session.
        /// </summary>
        private class LockSession : TaskCompletionSource<IDisposable>, ILockSession, IDisposable
        {
            /// <summary>
            /// Gets or sets the AsyncLock instance owning the session.
            /// </summary>
            private AsyncLock m_asyncLock;

            /// <summary>
            /// Initializes a new instance of the LockSession.
            /// </summary>
            /// <param name="asyncLock">The AsyncLock instance owning the session.</param>
            public LockSession(AsyncLock asyncLock)
            {
                m_asyncLock = asyncLock;
            }

            /// <summary>
            /// Signal that the session has been unblocked.
            /// </summary>
            /// <param name="canCompleteSynchronously">Indicates whether the parent task can be completed synchronously.</param>
            public void Unblock(bool canCompleteSynchronously)
            {
                if (canCompleteSynchronously)
                {
                    TrySetResult(this);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(s => ((LockSession)s).Unblock(true), this);
                }
            }

            /// <summary>
            /// Signal that the session has been canceled.
            /// </summary>
            /// <param name="canCompleteSynchronously">Indicates whether the parent task can be completed synchronously.</param>
            public void Cancel(bool canCompleteSynchronously)
            {
                if (canCompleteSynchronously)
                {
                    TrySetCanceled();
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(s => ((LockSession)s).Cancel(true), this);
                }
            }

            /// <summary>
            /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
            /// </summary>
            void IDisposable.Dispose()
            {
                var asyncLock = Interlocked.Exchange(ref m_asyncLock, null);
                if (asyncLock != null) { asyncLock.ExitLock(); }
            }

            /// <summary>
            /// Gets the owner task.
            /// </summary>
            Task<IDisposable> ILockSession.Task
            {
                get { return Task; }
            }
        }

        /// <summary>
        /// Provides a simple lock session that implements a concurrent lock available on all thread.
        /// </summary>
        private class TryLockSession : IDisposable
        {
            private AsyncLock m_asyncLock;
            /// <summary>
            /// Initializes a new instance of the TryLockSession.
            /// </summary>
            /// <param name="asyncLock">The AsyncLock instance owning the session.</param>
            public TryLockSession(AsyncLock asyncLock)
            {
                m_asyncLock = asyncLock;
            }

            /// <summary>
            /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
            /// </summary>
            public void Dispose()
            {
                var asyncLock = Interlocked.Exchange(ref m_asyncLock, null);
                if (asyncLock != null) { asyncLock.ExitLock(); }
            }
        }

        /// <summary>
        /// Provide common services for lock session.
        /// </summary>
        private interface ILockSession : IDisposable
        {
            /// <summary>
            /// Gets the owner task.
            /// </summary>
            Task<IDisposable> Task { get; }

            /// <summary>
            /// Cancels the session.
            /// </summary>
            /// <param name="canCompleteSynchronously">Indicates whether the active session can cancel synchronously.</param>
            void Cancel(bool canCompleteSynchronously = false);

            /// <summary>
            /// Unblocks the session.
            /// </summary>
            /// <param name="canCompleteSynchronously">Indicates whether the active session can unblock synchronously.</param>
            void Unblock(bool canCompleteSynchronously = false);
        }
    }
}

namespace Lantedor.Concurrency.Tasks
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Utils;
    using Threading;
    using Lantedor.Threading.Tasks;

    //
    // Summary:
    //     Represents an asynchronous manual-reset event.
    public sealed class AsyncManualResetEvent : IDisposable
    {
        private class EventOperation : AsyncOperation<bool>
        {
            protected override void OnCanceled()
            {
                Cancel();
            }

            public void Unblock()
            {
                TrySetResult(true);
            }

            private void Cancel()
            {
                TrySetResult(false);
            }
        }

        private readonly AsyncOperationQueue<EventOperation> m_waiters;
        private bool m_isSet;

        //
        // Summary:
        //     Gets a value indicating whether this instance is disposed.
        public bool IsDisposed { get; private set; }


        //
        // Summary:
        //     Returns a value indicating if the event is currently set.
        //
        // Returns:
        //     Returns a value indicating if the event is set.
        public bool IsSet
        {
            get
            {
                lock (m_waiters.SyncRoot) { return m_isSet; }
            }
        }

        //
        // Summary:
        //     Initializes a new instance of the AsyncManualResetEvent class.
        //
        // Parameters:
        //   initialState:
        //     A value indicating if the event is initially set.
        public AsyncManualResetEvent(bool initialState = false)
        {
            m_waiters = new LinkedListOperationQueue<EventOperation>();
            m_isSet = initialState;
        }

        //
        // Summary:
        //     Waits asynchronously for the event to be signalled.
        //
        // Parameters:
        //   timeout:
        //     The maximum time to wait.
        //
        // Returns:
        //     Returns a task that completes when the event is signaled.
        public Task<bool> WaitAsync(TimeSpan timeout)
        {
            var timedCancellationSource = TimeEx.CreateTimedCancellationToken(timeout);
            var task = WaitAsync(timedCancellationSource.Token);
            task.ContinueWithInline((@_, state) => ((CancellationTokenSource)state).Dispose(), timedCancellationSource);
            return task;
        }

        //
        // Summary:
        //     Waits asynchronously for the event to be signalled.
        //
        // Parameters:
        //   cancellationToken:
        //     A cancellation token.
        //
        // Returns:
        //     Returns a task that completes when the event is signaled.
        public Task<bool> WaitAsync(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) { return TaskEx.FalseTask; }

            EventOperation operation;
            lock (m_waiters.SyncRoot)
            {
                if (IsDisposed) { return TaskEx.FalseTask; }

                if (m_isSet) { return TaskEx.TrueTask; }

                operation = new EventOperation();
                m_waiters.AddLast(operation, cancellationToken);
            }
            return operation.Task;
        }

        //
        // Summary:
        //     Sets the event.
        public void Set()
        {
            EventOperation[] waiters = null;
            lock (m_waiters.SyncRoot)
            {
                if (m_waiters.Count > 0)
                {
                    waiters = m_waiters.ToArray();
                    m_waiters.Clear();
                }
                m_isSet = true;
            }
            if (waiters != null)
            {
                ThreadPool.QueueUserWorkItem(state => { foreach (var waiter in (EventOperation[])state) { waiter.Unblock(); } }, waiters);
            }
        }

        //
        // Summary:
        //     Resets the event's state to unsignaled.
        public void Reset()
        {
            lock (m_waiters.SyncRoot) { m_isSet = false; }
        }

        //
        // Summary:
        //     Release all resources used by this instance. Waiting tasks will be canceled.
        public void Dispose()
        {
            Dispose(null, false);
        }

        /// <summary>
        /// Release all resources used by this instance. Specified exception is thrown to waiting tasks.
        /// </summary>
        /// <param name="cause">Exception thrown to waiting tasks. If <c>null</c> tasks will be canceled.</param>
        /// <param name="forceClone">Force exception clone before being thrown in every waiting task.</param>
        public void Dispose(Exception cause, bool forceClone = false)
        {
            EventOperation[] waiters;
            lock (m_waiters.SyncRoot)
            {
                if (IsDisposed) { return; }
                IsDisposed = true;
                waiters = m_waiters.ToArray();
                m_waiters.Clear();
            }
            TaskEx.Unwrap(ref cause);
            ActionInvoker.ThreadPool.Invoke(() =>
            {
                bool clone = forceClone || waiters.Length > 1;
                foreach (var operation in waiters)
                {
                    if (cause != null)
                    {
                        operation.TrySetException(clone ? RethrowableException.CloneOrWrap(cause) : cause);
                    }
                    else
                    {
                        operation.TrySetCanceled();
                    }
                }
            });
        }
    }
}
