// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the result queue, created by PlateReader through
// ClassFactory<ILprResultQueue<IAnalyticResult>>. A bounded queue of pending results kept in the
// order they were begun: Enqueue waits for room, Dequeue waits for the oldest result and for its
// completion. Null results are queued as they come (the caller reports them).
using System;
using System.Collections.Generic;
using System.Threading;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal sealed class AnalyticResultQueue : ResultQueue<IAnalyticResult>
    {
    }

    internal class ResultQueue<T> : ILprResultQueue<T> where T : class, IAsyncResult
    {
        private readonly Queue<T> m_queue = new Queue<T>();
        private int m_maxAcceptableQueueLength = 8;
        private bool m_disposed;

        public bool HasRoom
        {
            get { lock (m_queue) { return m_queue.Count < m_maxAcceptableQueueLength; } }
        }

        public int QueueLength
        {
            get { lock (m_queue) { return m_queue.Count; } }
        }

        public int MaxAcceptableQueueLength
        {
            get { return m_maxAcceptableQueueLength; }
            set { lock (m_queue) { m_maxAcceptableQueueLength = Math.Max(1, value); Monitor.PulseAll(m_queue); } }
        }

        public int MaxEffectiveQueueLength { get; private set; }
        public ulong NumberOfEnqueuedLprResults { get; private set; }
        public ulong NumberOfEnqueueIterations { get; private set; }
        public ulong NumberOfEnqueueTimeouts { get; private set; }
        public ulong NumberOfDequeuedLprResults { get; private set; }
        public ulong NumberOfDequeueIterations { get; private set; }
        public ulong NumberOfDequeueTimeouts { get; private set; }

        public bool Enqueue(T result, int millisecondsTimeout)
        {
            var deadline = Deadline(millisecondsTimeout);
            lock (m_queue)
            {
                while (m_queue.Count >= m_maxAcceptableQueueLength && !m_disposed)
                {
                    NumberOfEnqueueIterations++;
                    if (!Monitor.Wait(m_queue, Left(deadline)))
                    {
                        NumberOfEnqueueTimeouts++;
                        return false;
                    }
                }
                if (m_disposed)
                {
                    return false;
                }
                m_queue.Enqueue(result);
                NumberOfEnqueuedLprResults++;
                MaxEffectiveQueueLength = Math.Max(MaxEffectiveQueueLength, m_queue.Count);
                Monitor.PulseAll(m_queue);
                return true;
            }
        }

        public T Dequeue(int millisecondsTimeout)
        {
            var deadline = Deadline(millisecondsTimeout);
            T result;
            lock (m_queue)
            {
                while (m_queue.Count == 0 && !m_disposed)
                {
                    NumberOfDequeueIterations++;
                    if (!Monitor.Wait(m_queue, Left(deadline)))
                    {
                        NumberOfDequeueTimeouts++;
                        return null;
                    }
                }
                if (m_queue.Count == 0)
                {
                    return null;
                }
                result = m_queue.Peek();
            }

            // The oldest result leaves the queue once it is completed.
            if (result != null && !result.AsyncWaitHandle.WaitOne(Left(deadline)))
            {
                lock (m_queue)
                {
                    NumberOfDequeueTimeouts++;
                }
                return null;
            }
            lock (m_queue)
            {
                m_queue.Dequeue();
                NumberOfDequeuedLprResults++;
                Monitor.PulseAll(m_queue);
            }
            return result;
        }

        public void Dispose()
        {
            lock (m_queue)
            {
                m_disposed = true;
                Monitor.PulseAll(m_queue);
            }
        }

        private static DateTime Deadline(int millisecondsTimeout)
        {
            return millisecondsTimeout < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
        }

        private static int Left(DateTime deadline)
        {
            return deadline == DateTime.MaxValue ? Timeout.Infinite : (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
        }
    }
}
