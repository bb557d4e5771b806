// Stand-in for the absent LPR engine (QualaZo.LPR.dll): its processing scheduler, a queue of jobs
// run by a fixed number of agent threads. Begin queues a job; an agent runs it, keeps its value for
// End and calls the job's callback; Shutdown(true) cancels the jobs still queued (their cancel
// action and callback run). Created through ClassFactory<IProcessingScheduler> with the number of
// agents as its one argument.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QualaZo.Common.Utilities.Messages;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal class ProcessingScheduler : IProcessingScheduler
    {
        private const string SourceName = "LPR Scheduler";

        private readonly object m_lock = new object();
        private readonly LinkedList<ScheduledJob> m_queue = new LinkedList<ScheduledJob>();
        private readonly List<ScheduledJob> m_running = new List<ScheduledJob>();
        private readonly List<Thread> m_agents = new List<Thread>();
        private ThreadPriority m_threadPriority = ThreadPriority.Normal;
        private bool m_shutdown;

        public ProcessingScheduler(int numberOfAgents)
        {
            NumberOfAgents = Math.Max(1, numberOfAgents);
            MaxQueueLength = 4 * NumberOfAgents;
            MaxWaitTimeMilliseconds = Timeout.Infinite;
            for (int i = 0; i < NumberOfAgents; i++)
            {
                int agentIndex = i;
                var agent = new Thread(() => RunAgent(agentIndex)) { IsBackground = true, Name = "LPR agent " + i };
                m_agents.Add(agent);
                agent.Start();
            }
        }

        public ThreadPriority ThreadPriority
        {
            get { return m_threadPriority; }
            set
            {
                m_threadPriority = value;
                foreach (var agent in m_agents)
                {
                    agent.Priority = value;
                }
            }
        }

        public int ThrottleSleepTimeMilliseconds { get; set; }

        public int MaxWaitTimeMilliseconds { get; set; }

        public int NumberOfAgents { get; }

        public int MaxQueueLength { get; set; }

        public int QueueLength
        {
            get { lock (m_lock) { return m_queue.Count; } }
        }

        public int RecommendedResultQueueLength => MaxQueueLength + NumberOfAgents;

        public IAsyncResult Begin(Func<IAsyncResult, int, object> func, Action<IAsyncResult> cancelAction, AsyncCallback asyncCallback, object objectState)
        {
            var job = new ScheduledJob(func, cancelAction, asyncCallback, objectState);
            lock (m_lock)
            {
                if (m_shutdown)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                // Wait for room in the queue, at most MaxWaitTimeMilliseconds.
                var deadline = MaxWaitTimeMilliseconds < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(MaxWaitTimeMilliseconds);
                while (m_queue.Count >= MaxQueueLength && !m_shutdown)
                {
                    var left = deadline == DateTime.MaxValue ? Timeout.Infinite : (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (left == 0 || !Monitor.Wait(m_lock, left) && DateTime.UtcNow >= deadline)
                    {
                        throw new TimeoutException("LPR scheduler queue full (" + m_queue.Count + " jobs).");
                    }
                }
                job.State = ProcessResultState.WaitingInQueue;
                m_queue.AddLast(job);
                Monitor.PulseAll(m_lock);
            }
            return job;
        }

        public object End(IAsyncResult result)
        {
            var job = (ScheduledJob)result;
            job.AsyncWaitHandle.WaitOne();
            if (job.Error != null)
            {
                throw new InvalidOperationException("The scheduled job failed.", job.Error);
            }
            return job.Value;
        }

        public IAsyncResult[] Shutdown(bool abortPendingOperation)
        {
            List<ScheduledJob> cancelled = new List<ScheduledJob>();
            lock (m_lock)
            {
                if (abortPendingOperation)
                {
                    cancelled.AddRange(m_queue);
                    m_queue.Clear();
                }
                m_shutdown = true;
                Monitor.PulseAll(m_lock);
            }
            foreach (var job in cancelled)
            {
                job.Cancel();
            }
            if (!abortPendingOperation)
            {
                // Agents finish the queued jobs before they stop.
                foreach (var agent in m_agents.Where(a => a != Thread.CurrentThread))
                {
                    agent.Join();
                }
            }
            return cancelled.Cast<IAsyncResult>().ToArray();
        }

        public void LogDiagnosticOnDeadlock()
        {
            lock (m_lock)
            {
                Log.LogDebug(SourceName, string.Format("{0} agents, {1} jobs queued, {2} running.", NumberOfAgents, m_queue.Count, m_running.Count), null);
            }
        }

        public void Dispose()
        {
            Shutdown(true);
        }

        private void RunAgent(int agentIndex)
        {
            while (true)
            {
                ScheduledJob job;
                lock (m_lock)
                {
                    while (m_queue.Count == 0 && !m_shutdown)
                    {
                        Monitor.Wait(m_lock);
                    }
                    if (m_queue.Count == 0)
                    {
                        return;
                    }
                    job = m_queue.First.Value;
                    m_queue.RemoveFirst();
                    m_running.Add(job);
                    Monitor.PulseAll(m_lock);
                }

                job.Run(agentIndex);

                lock (m_lock)
                {
                    m_running.Remove(job);
                }
                if (ThrottleSleepTimeMilliseconds > 0)
                {
                    Thread.Sleep(ThrottleSleepTimeMilliseconds);
                }
            }
        }

        private sealed class ScheduledJob : IAsyncResult, IDisposable
        {
            private readonly Func<IAsyncResult, int, object> m_func;
            private readonly Action<IAsyncResult> m_cancelAction;
            private readonly AsyncCallback m_callback;
            private readonly ManualResetEvent m_done = new ManualResetEvent(false);

            public ScheduledJob(Func<IAsyncResult, int, object> func, Action<IAsyncResult> cancelAction, AsyncCallback callback, object asyncState)
            {
                m_func = func;
                m_cancelAction = cancelAction;
                m_callback = callback;
                AsyncState = asyncState;
                State = ProcessResultState.Created;
            }

            public ProcessResultState State { get; set; }

            public object Value { get; private set; }

            public Exception Error { get; private set; }

            public object AsyncState { get; }

            public WaitHandle AsyncWaitHandle => m_done;

            public bool CompletedSynchronously => false;

            public bool IsCompleted => State == ProcessResultState.ProcessingCompleted || State == ProcessResultState.CancelledInQueue;

            public void Run(int agentIndex)
            {
                State = ProcessResultState.InProcess;
                try
                {
                    Value = m_func?.Invoke(this, agentIndex);
                }
                catch (Exception exception)
                {
                    Error = exception;
                    Log.LogError(SourceName, "A scheduled job failed.", exception);
                }
                State = ProcessResultState.ProcessingCompleted;
                Finish();
            }

            public void Cancel()
            {
                State = ProcessResultState.CancelledInQueue;
                try
                {
                    m_cancelAction?.Invoke(this);
                }
                catch (Exception exception)
                {
                    Log.LogError(SourceName, "A cancel action failed.", exception);
                }
                Finish();
            }

            private void Finish()
            {
                m_done.Set();
                try
                {
                    m_callback?.Invoke(this);
                }
                catch (Exception exception)
                {
                    Log.LogError(SourceName, "A scheduled job's callback failed.", exception);
                }
            }

            public void Dispose()
            {
                // The wait handle stays open: End may still be called after the callback disposed the result.
            }
        }
    }
}
