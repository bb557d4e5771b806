/*
 * Collects items pushed from any thread into a shared ring buffer and delivers them in groups to a
 * handler, from one long-running callflow that Start launches. Pushers write under m_lock and then
 * fire one of three signals (new item, batch full, flush) through PushInvoker. The loop wakes on
 * these signals and decides under the same lock whether to send now or wait for the delay or the
 * rate limit. It waits for each batch to be completed before it builds the next one. Dispose or
 * DisposeAndFlushCallflow sets the shutdown flag that the loop checks, and the Start callback then
 * clears or disposes what is left.
 */
using Lantedor.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// A new batch is not read from the buffer until the previous batch's BatchCompletion has been
    /// completed, so items only accumulate while a handler is busy.
    /// </summary>
    public sealed class Batcher2<T> : IDisposable
    {
        /// <summary>
        /// Flag indicating whether the <see cref="Batcher2{T}"/> disposes the items it does not process: <para/>
        /// 1) Items made available through the <see cref="Push"/> method after the <see cref="Batcher2{T}"/> was disposed are disposed. <para/>
        /// 2) Once the batcher has stopped, all items that were left in the buffer are also disposed.
        /// </summary>
        public bool DisposeIgnoredItems { get; set; }

        /// <summary>
        /// Gets if the current batcher is disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// When positive, a batch smaller than MaxBatchSize waits this long once for more items
        /// before it is sent; zero or negative skips that wait.
        /// </summary>
        public TimeSpan BatchDelay { get; set; }
        /// <summary>
        /// Minimum time between the starts of two sends: with 100 ms and a send 30 ms ago, the loop
        /// waits 70 ms unless the batch fills or a flush arrives first.
        /// </summary>
        public TimeSpan MaxBatchRate { get; set; }
        /// <summary>
        /// Defaults to Int32.MaxValue, so by default batches are cut only by delay, rate or flush;
        /// a full buffer yields exactly this many items and the rest stay queued.
        /// </summary>
        public int MaxBatchSize { get; set; }

        /// <summary>
        /// How the batch handler is invoked
        /// </summary>
        public ActionInvoker HandlerInvoker { get; set; }
        /// <summary>
        /// How the user pushes data
        /// </summary>
        public ActionInvoker PushInvoker { get; set; }

        public bool Started { get; private set; }

        /// <summary>
        /// A snapshot only; the count can change as soon as the lock is released.
        /// </summary>
        public int QueueCount
        {
            get
            {
                lock (m_lock)
                    return m_buffer.Size;
            }
        }

        /// <summary>
        /// Walks each batch in order and passes true only for its last item, e.g. a batch of three
        /// gives false, false, true.
        /// </summary>
        public Batcher2(Action<T, bool> onBatchItem)
            : this(new SynchronousBatchHandler(batch =>
            {
                for (int i = 0; i < batch.Length; i++)
                    onBatchItem(batch[i], i == batch.Length - 1);
            }))
        {

        }

        /// <summary>
        /// The action runs synchronously, and the batch counts as complete when it returns or
        /// throws.
        /// </summary>
        public Batcher2(Action<T[]> onBatch)
            : this(new SynchronousBatchHandler(onBatch))
        {
        }

        /// <summary>
        /// Must call <see cref="BatchCompletion.CompleteBatch"/> to release the batcher, accumulate more items
        /// </summary>
        public Batcher2(Action<T[], BatchCompletion> onBatch)
            : this(new AsynchronousBatchHandler(onBatch))
        {
        }

        private Batcher2(BatchHandler batchHandler)
        {
            m_lock = new Object();
            m_batchHandler = batchHandler;
            m_newItemSignal = new ResetableContinuation();
            m_batchReadySignal = new ResetableContinuation();
            m_flushSignal = new ResetableContinuation();
            // Created with true; it is reset only when a flush or dispose request finds items, and
            // set again by the loop when it finds the buffer empty.
            m_emptySignal = new CallflowWaitHandle(true);
            MaxBatchSize = Int32.MaxValue;
            m_buffer = new Collections.RingBuffer<T>(32);
            // By default the handler runs on the loop's own flow, while signals are fired through
            // the thread pool rather than on the pushing thread.
            HandlerInvoker = ActionInvoker.Inline;
            PushInvoker = ActionInvoker.ThreadPool;
        }

        /// <summary>
        /// Only one loop may run per instance; because Started is never cleared, a second call
        /// throws even after shutdown.
        /// </summary>
        public void Start()
        {
            lock (m_lock)
            {
                if (Started)
                    throw new InvalidOperationException("Already started.");

                Started = true;
                // The callback runs once the loop ends, either through shutdown or through an
                // exception, which goes to the unhandled-exception hook instead of the caller.
                Callflow.BeginExecuteNow(BatcherCallflow(), new CallFlowAsyncCallback(delegate(ICallFlowAsyncResult asyncResult)
                {
                    try
                    {
                        asyncResult.EndExecute();
                    }
                    catch (Exception ex)
                    {
                        UnhandledException.OnUnhandledException(ex);
                    }

                    // Leftovers are copied out under the lock but disposed outside it, so item
                    // disposal code never runs while m_lock is held.
                    if (DisposeIgnoredItems)
                    {
                        T[] ignoredItems;
                        lock (m_lock)
                        {
                            ignoredItems = m_buffer.ToArray();
                            m_buffer.Clear();
                        }

                        if (ignoredItems.Length > 0)
                            ignoredItems.TryDisposeMultiple();
                    }
                    else
                    {
                        // Without DisposeIgnoredItems, leftovers are simply dropped from the
                        // buffer.
                        lock (m_lock)
                            m_buffer.Clear();
                    }

                    // The buffer is empty now: release callers still waiting in FlushCallflow.
                    m_emptySignal.Set();
                }));
            }
        }

        /// <summary>
        /// Items pushed while the batcher is disposing or disposed are ignored.
        /// </summary>
        public void Push(T item)
        {
            // The count before this write decides, after the lock is released, which signal is
            // fired.
            int sizeBefore = 0;
            bool isDiposingOrDisposed = false;

            lock (m_lock)
            {
                if (IsDisposed)
                {
                    // We must dispose this object after leaving the lock to avoid reentrancy deadlocks.
                    isDiposingOrDisposed = true;
                }
                else
                {
                    sizeBefore = m_buffer.Size;
                    m_buffer.Write(item);
                }
            }

            // Signals go out after the lock is released. Only the push into an empty buffer wakes
            // the idle loop, and only the push that makes the buffer reach MaxBatchSize cuts a
            // wait short. For example, with MaxBatchSize 10, the push into a buffer of 9 fires the
            // batch-ready signal, and later pushes fire nothing.
            if (isDiposingOrDisposed)
            {
                if (DisposeIgnoredItems)
                    item.TryDispose();
            }
            else if (sizeBefore == 0)
            {
                // It's better to give a buffer that contains 1-2 extra items than to never get a signal
                PushInvoker.Invoke(m_newItemSignal.Callback);
            }
            else if (sizeBefore == MaxBatchSize - 1)
            {
                PushInvoker.Invoke(m_batchReadySignal.Callback);
            }
        }

        /// <summary>
        /// Items pushed while the batcher is disposing or disposed are ignored.
        /// </summary>
        public void Push(IEnumerable<T> items)
        {
            // The sequence is materialized first so that it is written in one locked step.
            Push(items.ToArray());
        }

        /// <summary>
        /// Items pushed while the batcher is disposing or disposed are ignored.
        /// </summary>
        public void Push(T[] items)
        {
            Push(items, 0, items.Length);
        }

        /// <summary>
        /// Works like the single-item Push, but the whole range is written under one lock.
        /// </summary>
        public void Push(T[] items, int offset, int count)
        {
            int sizeBefore = 0;
            int sizeAfter = 0;

            var isDiposingOrDisposed = false;

            lock (m_lock)
            {
                if (IsDisposed)
                {
                    // We must dispose this object after leaving the lock to avoid reentrancy deadlocks.
                    isDiposingOrDisposed = true;
                }
                else
                {

                    sizeBefore = m_buffer.Size;
                    m_buffer.Write(items, offset, count);
                    sizeAfter = m_buffer.Size;
                }
            }

            if (isDiposingOrDisposed)
            {
                if (DisposeIgnoredItems)
                    items.Skip(offset).Take(count).TryDisposeMultiple();
            }
            else if (sizeBefore == 0)
            {
                // It's better to give a buffer that contains 1-2 extra items than to never get a signal
                PushInvoker.Invoke(m_newItemSignal.Callback);
            }
            else if (sizeBefore < MaxBatchSize && sizeAfter >= MaxBatchSize)
            {
                // Fires only when this write crosses the limit: with MaxBatchSize 10, a buffer of
                // 7 plus five items gives 12 and signals, while a later push into 12 does not.
                PushInvoker.Invoke(m_batchReadySignal.Callback);
            }
        }

        /// <summary>
        /// Cause the flush to happens in the batcher callflow rather than the caller thread.<para/>
        /// Again, no new item must be added to the batcher once you call flush.
        /// </summary>
        public void BeginFlush()
        {
            // The empty signal is reset under the same lock that checks the size, so a waiter
            // cannot see a stale set state; an empty buffer sends no signal.
            bool mustFlush = false;

            lock (m_lock)
            {
                if (m_buffer.Size > 0)
                {
                    mustFlush = true;
                    m_emptySignal.Reset();
                }
            }

            if (mustFlush)
                PushInvoker.Invoke(m_flushSignal.Callback);
        }

        /// <summary>
        /// Works like BeginFlush, but the caller's callflow then waits until the loop reports the
        /// buffer empty. Because the flush signal stays raised until then, items pushed during the
        /// flush are drained too.
        /// </summary>
        public IEnumerator<IContinuation> FlushCallflow()
        {
            bool mustFlush = false;

            lock (m_lock)
            {
                if (m_buffer.Size > 0)
                {
                    mustFlush = true;
                    m_emptySignal.Reset();
                }
            }

            if (mustFlush)
            {
                PushInvoker.Invoke(m_flushSignal.Callback);
                yield return m_emptySignal.Wait();
            }
        }

        private IEnumerator<IContinuation> BatcherCallflow()
        {
            // MinValue makes the first send never rate-limited, since UtcNow minus MinValue
            // exceeds any practical MaxBatchRate.
            DateTime lastSend = DateTime.MinValue;

            // Idle until something happens :
            // Or we stopped the thread
            // Or we received something
            // Or we receive a data request
            yield return m_newItemSignal;

            // The shutdown flag is only checked when the loop resumes; while parked on a signal,
            // the loop keeps waiting.
            while (!m_shutdowned)
            {
                T[] batch = null;
                bool batchDelayed = false;

                // batchDelayed is fresh for each outer iteration, so each batch gets at most one
                // BatchDelay wait.
                while (batch == null && !m_shutdowned)
                {
                    bool goBackToIdle = false;
                    TimeSpan timeToWait = TimeSpan.Zero;

                    lock (m_lock)
                    {
                        // Checks run in priority order (empty, full, flush, first delay, rate
                        // limit), all under m_lock, so no push lands between a check and the read.
                        if (m_buffer.Size == 0)
                        {
                            goBackToIdle = true;
                            // Reaching empty releases flush waiters and rearms the flush and
                            // new-item signals; the next push then sees a size of zero and wakes
                            // the loop again.
                            m_emptySignal.Set();
                            m_flushSignal.Reset();
                            m_newItemSignal.Reset();
                        }
                        else if (m_buffer.Size >= MaxBatchSize)
                        {
                            // Max batch size reached
                            batch = m_buffer.Read(MaxBatchSize);
                        }
                        else if (m_flushSignal.CallbackCalled)
                        {
                            // Flush request
                            batch = m_buffer.ReadAll();
                        }
                        else if (!batchDelayed && BatchDelay > TimeSpan.Zero)
                        {
                            // Wait a little to receive more messages
                            m_batchReadySignal.Reset();
                            // Batch-ready is reset before waiting, so only a fill after this point
                            // ends the wait early.
                            timeToWait = BatchDelay;
                            batchDelayed = true;
                        }
                        else
                        {
                            // We'll restart the delay when reaching the batch size (to flush faster)
                            m_batchReadySignal.Reset();

                            TimeSpan timeSinceLastSend = DateTime.UtcNow - lastSend;
                            if (timeSinceLastSend < MaxBatchRate)
                            {
                                // Waits out the rest of the rate window, e.g. 100 ms minus 30 ms
                                // since the last send gives 70 ms.
                                timeToWait = MaxBatchRate - timeSinceLastSend;
                            }
                            else
                            {
                                // Ready to send back messages
                                batch = m_buffer.ReadAll();
                            }
                        }
                    }

                    // Waits no longer than MinimumTimeToWait are not slept; the loop rechecks
                    // right away instead.
                    if (goBackToIdle)
                    {
                        // Stop the batcher thread until a message is received
                        yield return m_newItemSignal;
                    }
                    else if (timeToWait > MinimumTimeToWait)
                    {
                        // Wakes on whichever comes first: the remaining time, the buffer reaching
                        // MaxBatchSize, or a flush request.
                        yield return Callflow.Or(new SleepContinuation(timeToWait), m_batchReadySignal, m_flushSignal);
                    }
                    else
                    {
                        // We'll loop to retest the conditions
                        continue;
                    }
                }

                // We might be here because the batcher is shutting down
                if (m_shutdowned)
                {
                    // A batch already read when shutdown is seen is not delivered; it is disposed
                    // if DisposeIgnoredItems is set, and dropped otherwise.
                    if (batch != null && DisposeIgnoredItems)
                        batch.TryDisposeMultiple();
                    break;
                }

                // The time is taken before the handler runs, so the rate is measured between send
                // starts, including handler time.
                lastSend = DateTime.UtcNow;

                // The loop yields on this continuation until the handler calls CompleteBatch.
                Continuation itemsProcessedWaitHandle = new Continuation();
                var batchCompletion = new BatchCompletion(itemsProcessedWaitHandle);
                InvokeBatch(batch, batchCompletion);
                yield return itemsProcessedWaitHandle;
                batch = null;
            }
        }

        /// <summary>
        /// Callback invoked on a new accumulated batch
        /// </summary>
        void InvokeBatch(T[] batch, BatchCompletion completion)
        {
            // Inline handlers run on the loop's flow, and their exceptions are routed to the hook
            // so that the loop keeps running; with other invokers, exceptions are left to that
            // invoker.
            if (HandlerInvoker == ActionInvoker.Inline)
            {
                try
                {
                    // We will call user code, so we need to catch the exception
                    m_batchHandler.OnBatch(batch, completion);
                }
                catch (Exception ex)
                {
                    UnhandledException.OnUnhandledException(ex);
                }
            }
            else
            {
                HandlerInvoker.Invoke(() => m_batchHandler.OnBatch(batch, completion));
            }
        }

        /// <summary>
        /// Dispose and flush is not possible, it would lead to potential lost of data.
        /// </summary>
        public void Dispose()
        {
            // Flag the current batcher as disposed
            lock (m_lock)
            {
                // Both flags are set at once: pushes are rejected immediately, and the loop stops
                // at its next check, leaving buffered items to the Start callback.
                IsDisposed = true;
                m_shutdowned = true;
            }

            // Wake the loop if it is idle so that it sees the shutdown flag.
            PushInvoker.Invoke(m_newItemSignal.Callback);
        }

        /// <summary>
        /// Dispose and flush is not possible since the items who are pushed are not guarenteed to be unlocked yet.<para/>
        /// This is the callflow to be used on order to properly dispose a batcher and make sure it flush properly n every item in the queue
        /// with a certain disposal timeout.<para/>
        /// A warning, once disposing, data provider should not try to push more data to the batcher after that (the items will be ignored, and disposed when <see cref="DisposeIgnoredItems"/> is set.)
        /// </summary>
        public IEnumerator<IContinuation> DisposeAndFlushCallflow(TimeSpan timeout)
        {
            // The batcher is marked disposed first so no more items are accepted. It then asks the
            // loop to drain and waits for empty or the timeout, whichever comes first, before
            // setting shutdown.
            bool mustFlush = false;

            lock (m_lock)
            {
                IsDisposed = true;
                if (m_buffer.Size > 0)
                {
                    mustFlush = true;
                    m_emptySignal.Reset();
                }
            }

            if (mustFlush)
            {
                PushInvoker.Invoke(m_flushSignal.Callback);
                // If the timeout wins, items still buffered are cleared or disposed by the Start
                // callback once shutdown stops the loop.
                yield return Callflow.Or(m_emptySignal.Wait(), new SleepContinuation(timeout));
            }

            lock (m_lock)
                m_shutdowned = true;

            // Wake the loop if it is idle so that it sees the shutdown flag.
            PushInvoker.Invoke(m_newItemSignal.Callback);
        }

        private static readonly TimeSpan MinimumTimeToWait = TimeSpan.FromMilliseconds(10);

        private readonly Object m_lock;
        private BatchHandler m_batchHandler;
        private Collections.RingBuffer<T> m_buffer;

        /// <summary>
        /// The flag is written under the lock but read by the loop outside it.
        /// </summary>
        private volatile bool m_shutdowned;
        private ResetableContinuation m_newItemSignal;
        private ResetableContinuation m_batchReadySignal;
        private ResetableContinuation m_flushSignal;
        private CallflowWaitHandle m_emptySignal;

        /// <summary>
        /// Every handler must eventually call CompleteBatch, or the loop stays blocked on that
        /// batch.
        /// </summary>
        private abstract class BatchHandler
        {
            protected BatchHandler()
            {
            }
            public abstract void OnBatch(T[] items, BatchCompletion completion);
        }

        private class SynchronousBatchHandler : BatchHandler
        {
            private Action<T[]> m_onBatch;

            public SynchronousBatchHandler(Action<T[]> onBatch)
            {
                m_onBatch = onBatch;
            }

            /// <summary>
            /// The finally block releases the loop even when the action throws; the exception still
            /// reaches InvokeBatch.
            /// </summary>
            public override void OnBatch(T[] items, BatchCompletion completion)
            {
                try
                {
                    m_onBatch(items);
                }
                finally
                {
                    completion.CompleteBatch();
                }
            }
        }

        private class AsynchronousBatchHandler : BatchHandler
        {
            private Action<T[], BatchCompletion> m_onBatch;

            public AsynchronousBatchHandler(Action<T[], BatchCompletion> onBatch)
            {
                m_onBatch = onBatch;
            }

            public override void OnBatch(T[] items, BatchCompletion completion)
            {
                try
                {
                    m_onBatch(items, completion);
                }
                catch
                {
                    // On success, completing the batch is the action's job; on a throw, it is
                    // completed here before the rethrow so the loop does not wait forever.
                    completion.CompleteBatch();
                    throw;
                }
            }
        }
    }
}
