/*
 * Provides an awaitable that is its own awaiter. When it is not yet complete, `OnCompleted` stores
 * the single continuation and asks the subclass to schedule it through `EnqueueThis`. The subclass
 * later resumes the awaiting code through `ExecuteNow`, or through `Cancel`, which makes
 * `GetResult` throw. `NoThreadSwitch` always reports completed, so awaiting it continues
 * synchronously.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;
using System;

namespace Lantedor.Threading.Tasks {
    public abstract class ThreadSwitchAwaitable : INotifyCompletion {
        private Action m_continuation;
        private volatile bool m_cancelled;

        public static ThreadSwitchAwaitable NoThreadSwitch { get; private set; }

        static ThreadSwitchAwaitable() {
            NoThreadSwitch = new NullThreadSwitchAwaitable();
        }

        public abstract bool IsCompleted { get; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public ThreadSwitchAwaitable GetAwaiter() {
            return this;
        }

        public virtual void GetResult() {
            if (m_cancelled) {
                ThrowOnCancelled();
            }
        }

        protected virtual void ThrowOnCancelled() {
            throw new OperationCanceledException();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void OnCompleted(Action continuation) {
            m_continuation = continuation;
            EnqueueThis();
        }

        protected void Cancel() {
            // Set before running the continuation so that the resumed code's call to `GetResult`
            // sees the cancellation.
            m_cancelled = true;
            ExecuteNow();
        }

        protected void ExecuteNow() {
            // The exchange takes and clears the continuation in one step, so racing `Cancel` and
            // `ExecuteNow` calls run it at most once.
            var continue_ = Interlocked.Exchange(ref m_continuation, null);
            if (continue_ != null) {
                continue_();
            }
        }

        protected abstract void EnqueueThis();

        public sealed class NullThreadSwitchAwaitable : ThreadSwitchAwaitable {
            public override bool IsCompleted { get { return true; } }

            protected override void EnqueueThis() {
                throw new System.NotSupportedException();
            }
        }
    }
}
