using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Threading
{
    /// <summary>
    /// Hands queued messages, one at a time and in order, to an asynchronous action on a background task,
    /// so that the thread that queues them (an event handler) never waits for the action.
    /// </summary>
    public sealed class TaskMessageQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> m_messages = new BlockingCollection<T>();
        private readonly Func<T, Task> m_action;
        private readonly bool m_continueOnError;
        private readonly Task m_worker;

        private TaskMessageQueue(Func<T, Task> action, bool continueOnError)
        {
            m_action = action ?? throw new ArgumentNullException(nameof(action));
            m_continueOnError = continueOnError;
            m_worker = Task.Factory.StartNew(ProcessMessages, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Creates the queue; with <paramref name="continueOnError"/> a message whose action throws is
        /// dropped and the next one processed, otherwise the queue stops processing.
        /// </summary>
        public static TaskMessageQueue<T> FromAsyncAction(Func<T, Task> action, bool continueOnError)
            => new TaskMessageQueue<T>(action, continueOnError);

        public void QueueMessage(T message) => m_messages.Add(message);

        public void Dispose()
        {
            m_messages.CompleteAdding();
            m_worker.Wait(TimeSpan.FromSeconds(5));
        }

        private void ProcessMessages()
        {
            foreach (var message in m_messages.GetConsumingEnumerable())
            {
                try
                {
                    m_action(message).GetAwaiter().GetResult();
                }
                catch (Exception) when (m_continueOnError)
                {
                }
            }
        }
    }
}
