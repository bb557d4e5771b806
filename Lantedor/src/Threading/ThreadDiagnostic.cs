/*
 * Keeps a locked set of threads that opted in through CreateSession and writes their call stacks
 * as text. A session registers the calling thread when created and removes it when disposed, so a
 * thread is listed only while it holds an undisposed session. PrintCallstacks copies the set under
 * the lock, then writes a header and each stack outside the lock, logging failures per thread.
 */
using Lantedor.Diagnostics.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace Lantedor.Threading
{
    public static class ThreadDiagnostic
    {
        /// <summary>
        /// A set, so a thread that opens two sessions is stored once, and disposing either one
        /// removes it.
        /// </summary>
        private static readonly HashSet<Thread> s_threads = new HashSet<Thread>();

        private static ILogger Logger { get; set; }

        static ThreadDiagnostic()
        {
            Logger = GlobalLogManager.GetClassLogger(typeof(ThreadDiagnostic));
        }

        private class ThreadDiagnosticSession : IDisposable
        {
            private readonly Thread m_thread;
            public ThreadDiagnosticSession(Thread thread)
            {
                m_thread = thread;
                RegisterThread(thread);
            }
            public void Dispose()
            {
                UnregisterThread(m_thread);
            }
        }

        public static IDisposable CreateSession()
        {
            // Captures the creating thread, so disposing the session from any thread unregisters
            // the thread that created it.
            return new ThreadDiagnosticSession(Thread.CurrentThread);
        }

        private static void RegisterThread(Thread thread)
        {
            try
            {
                // Sessions on different threads add and remove at the same time, and HashSet needs
                // this lock for that.
                lock (s_threads)
                {
                    s_threads.Add(thread);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and not rethrown, so CreateSession and Dispose
                // still complete.
                Logger.TraceWarning(ex, "Unexpected exception in RegisterThread");
            }
        }

        private static void UnregisterThread(Thread thread)
        {
            try
            {
                lock (s_threads)
                {
                    s_threads.Remove(thread);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(ex, "Unexpected exception in UnregisterThread");
            }
        }

        public static IList<Thread> GetRegisteredThreads()
        {
            lock (s_threads)
            {
                // Returns a copy, so callers can iterate while threads keep registering.
                return s_threads.ToList();
            }
        }

        /// <summary>
        /// Prints the callstack of all active threads
        /// </summary>
        [DebugMethod]
        [UserCommand("Threading")]
        public static string PrintCallstacks()
        {
            StringBuilder sb = new StringBuilder();
            List<Thread> threads;
            lock (s_threads)
            {
                // Only the copy is taken under the lock; stacks are captured after release, so
                // sessions can open and close meanwhile.
                threads = s_threads.ToList();
            }

            sb.AppendLine("=============================================================");
            sb.AppendLine("Process: {0}", GetProcessName());
            sb.AppendLine("AppDomain: {0}", AppDomain.CurrentDomain.FriendlyName);
            sb.AppendLine("Thread count: {0}", threads.Count);
            sb.AppendLine();

            foreach (var thread in threads)
            {
                try
                {
                    PrintCallstack(sb, thread);
                }
                catch (Exception ex)
                {
                    // A failure for one thread is logged and the remaining threads are still
                    // printed.
                    Logger.TraceWarning(ex, "Unexpected error");
                }
            }
            return sb.ToString();
        }

        private static void PrintCallstack(StringBuilder sb, Thread thread)
        {
            sb.AppendLine("-------------------------------------------------------------");
            sb.AppendLine("Thread: {0} - '{1}'", thread.ManagedThreadId, thread.Name);
            sb.AppendLine("Callstack:");

            try
            {
                sb.AppendLine(thread.GetStackTrace());
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(ex, "Unable to fetch callstack for thread {0} - '{1}'", thread.ManagedThreadId, thread.Name);
                // Writes a placeholder so the report still has an entry for every listed thread.
                sb.AppendLine("Failed to get callstack.");
            }
            sb.AppendLine();
        }

        private static string GetProcessName()
        {
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            }
            catch
            {
                // Process lookup failures give a placeholder rather than failing the whole report.
                return "Not available";
            }
        }
    }
}
