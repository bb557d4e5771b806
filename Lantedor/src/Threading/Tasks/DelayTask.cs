using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.Threading.Tasks
{
    /// <summary>
    /// Defines a kind of task that's delayed by a <see cref="TimeSpan"/>.
    /// This class is safe to dispose if and only if :
    /// <br>1 - the dispose is explicitly done when when your derivation is dereferenced and garbage collected</br>
    /// <br>2 - the task used as a continuation is awaited-on/ended outside of your <see cref="IDisposable.Dispose"/> method</br>
    /// </summary>
    public class DelayTask : Disposable
    {
        /// <summary>
        /// Gets the task wrapped by this instance.
        /// </summary>
        public Task Task { get; private set; }

        /// <summary>
        /// Cancellation source of the delay.
        /// </summary>
        private CancellationTokenSource m_cancellation;

        /// <summary>
        /// Creates a delayed task based on the given delay.
        /// </summary>
        /// <param name="delay">Delay</param>
        public DelayTask(TimeSpan delay)
        {
            m_cancellation = new CancellationTokenSource();
            Task = Task.Delay(delay, m_cancellation.Token);
        }

        /// <summary>
        /// Cancels the task.
        /// </summary>
        public void Cancel()
        {
            m_cancellation.Cancel();
        }

        protected override void OnDispose()
        {
            m_cancellation.Dispose();
            base.OnDispose();
        }
    }
}
