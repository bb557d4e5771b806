/*
 * A pool of dedicated background threads, apart from the .NET thread pool, that run the queued
 * work items in order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Lantedor.Threading
{
    public class CustomThreadPool : IDisposable
    {
        private readonly BlockingCollection<Action> m_workItems = new BlockingCollection<Action>();

        public CustomThreadPool(string name, int threadCount)
        {
            for (var i = 0; i < threadCount; i++)
            {
                new Thread(Run) { Name = name + "#" + i, IsBackground = true }.Start();
            }
        }

        public void QueueWorkItem(Action workItem)
        {
            m_workItems.Add(workItem);
        }

        private void Run()
        {
            foreach (var workItem in m_workItems.GetConsumingEnumerable())
            {
                UnhandledException.TryCatch(workItem);
            }
        }

        public void Dispose()
        {
            m_workItems.CompleteAdding();
        }
    }
}
