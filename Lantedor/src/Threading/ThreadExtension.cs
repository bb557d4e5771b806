/*
 * Builds a stack trace string with file info for a thread: the calling thread is read directly,
 * any other is suspended, read, and resumed in a finally even if capture throws.
 */
using System.Diagnostics;
using System.Threading;

namespace Lantedor.Threading
{
    public static class ThreadExtension
    {
        public static string GetStackTrace(this Thread t)
        {
            if (Thread.CurrentThread.ManagedThreadId == t.ManagedThreadId)
            {
                return new StackTrace(fNeedFileInfo: true).ToString();
            }

            t.Suspend();
            try
            {
                return new StackTrace(t, needFileInfo: true).ToString();
            }
            finally
            {
                t.Resume();
            }
        }
    }
}
