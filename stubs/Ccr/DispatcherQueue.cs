// Stand-in for Microsoft.Ccr.Core.DispatcherQueue (not served by NuGet): a named FIFO queue whose
// tasks run on the threads of its dispatcher, one at a time and in the order queued; after
// Dispose nothing more is run.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    public class DispatcherQueue : IDisposable
    {
        private readonly ConcurrentQueue<Action> m_tasks = new ConcurrentQueue<Action>();
        private int m_draining;
        private volatile bool m_disposed;

        public DispatcherQueue(string name, Dispatcher dispatcher)
        {
            Name = name;
            Dispatcher = dispatcher;
        }

        public string Name { get; private set; }

        public Dispatcher Dispatcher { get; private set; }

        public bool IsDisposed
        {
            get { return m_disposed; }
        }

        public bool Enqueue(Action task)
        {
            if (m_disposed)
            {
                return false;
            }
            m_tasks.Enqueue(task);
            if (Interlocked.CompareExchange(ref m_draining, 1, 0) == 0)
            {
                Dispatcher.Schedule(Drain);
            }
            return true;
        }

        private void Drain()
        {
            while (true)
            {
                Action task;
                while (!m_disposed && m_tasks.TryDequeue(out task))
                {
                    try
                    {
                        task();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(Name + ": task failed: " + ex);
                    }
                }
                Interlocked.Exchange(ref m_draining, 0);
                // A task queued after the loop ended and before the flag was cleared is drained here.
                if (m_disposed || m_tasks.IsEmpty || Interlocked.CompareExchange(ref m_draining, 1, 0) != 0)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            m_disposed = true;
        }
    }
}
