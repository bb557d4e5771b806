// Stand-in for Microsoft.Ccr.Core.Dispatcher (not served by NuGet): a fixed set of worker
// threads that run the tasks the dispatcher queues hand to it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    public class Dispatcher : IDisposable
    {
        private readonly BlockingCollection<Action> m_tasks = new BlockingCollection<Action>();
        private readonly Thread[] m_threads;

        public Dispatcher()
            : this(0, null)
        {
        }

        public Dispatcher(int threadCount, string threadPoolName)
        {
            if (threadCount <= 0)
            {
                threadCount = Math.Max(2, Environment.ProcessorCount);
            }
            Name = threadPoolName ?? "Dispatcher";
            m_threads = new Thread[threadCount];
            for (int i = 0; i < threadCount; i++)
            {
                m_threads[i] = new Thread(Run) { IsBackground = true, Name = Name + " #" + i };
                m_threads[i].Start();
            }
        }

        public string Name { get; private set; }

        internal void Schedule(Action task)
        {
            if (!m_tasks.IsAddingCompleted)
            {
                try
                {
                    m_tasks.Add(task);
                }
                catch (InvalidOperationException)
                {
                    // disposed meanwhile
                }
            }
        }

        private void Run()
        {
            foreach (Action task in m_tasks.GetConsumingEnumerable())
            {
                try
                {
                    task();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Dispatcher task failed: " + ex);
                }
            }
        }

        public void Dispose()
        {
            m_tasks.CompleteAdding();
        }
    }
}
