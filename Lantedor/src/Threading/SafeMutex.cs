/*
 * A named system mutex shared by every process of the machine ("Global\" names). A wait that
 * finds the mutex abandoned by a dead process counts as taken.
 */
using System;
using System.Threading;

namespace Lantedor.Threading
{
    public sealed class SafeMutex : IDisposable
    {
        private readonly Mutex m_mutex;

        private SafeMutex(Mutex mutex)
        {
            m_mutex = mutex;
        }

        public static SafeMutex CreateGlobalNamedMutex(string name)
        {
            bool createdNew;
            return CreateGlobalNamedMutex(false, name, out createdNew);
        }

        public static SafeMutex CreateGlobalNamedMutex(bool initiallyOwned, string name, out bool createdNew)
        {
            // A mutex name may hold no backslash besides the namespace prefix.
            var globalName = @"Global\" + name.Replace('\\', '_');
            return new SafeMutex(new Mutex(initiallyOwned, globalName, out createdNew));
        }

        public bool WaitOne()
        {
            return WaitOne(Timeout.Infinite);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            try
            {
                return m_mutex.WaitOne(millisecondsTimeout);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        public void ReleaseMutex()
        {
            m_mutex.ReleaseMutex();
        }

        public void Close()
        {
            m_mutex.Close();
        }

        public void Dispose()
        {
            m_mutex.Dispose();
        }
    }
}
