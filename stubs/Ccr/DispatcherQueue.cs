// Stand-in for Microsoft.Ccr.Core.DispatcherQueue (not served by NuGet): a named queue whose
// tasks run on the threads of its dispatcher; after Dispose nothing more is run.
using System;

namespace Microsoft.Ccr.Core
{
    public class DispatcherQueue : IDisposable
    {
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
            Dispatcher.Schedule(() =>
            {
                if (!m_disposed)
                {
                    task();
                }
            });
            return true;
        }

        public void Dispose()
        {
            m_disposed = true;
        }
    }
}
