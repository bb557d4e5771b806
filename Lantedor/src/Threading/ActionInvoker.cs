/*
 * How an action is run: on the thread pool, on a new thread of its own, or inline on the
 * calling thread.
 */
using System;
using System.Threading;

namespace Lantedor.Threading
{
    public abstract class ActionInvoker
    {
        public static readonly ActionInvoker ThreadPool = new ThreadPoolInvoker();
        public static readonly ActionInvoker NewThread = new NewThreadInvoker();
        public static readonly ActionInvoker Inline = new InlineInvoker();

        public abstract void Invoke(Action action);

        private sealed class ThreadPoolInvoker : ActionInvoker
        {
            public override void Invoke(Action action)
            {
                System.Threading.ThreadPool.UnsafeQueueUserWorkItem(state => ((Action)state)(), action);
            }
        }

        private sealed class NewThreadInvoker : ActionInvoker
        {
            public override void Invoke(Action action)
            {
                new Thread(() => action()) { IsBackground = true }.Start();
            }
        }

        private sealed class InlineInvoker : ActionInvoker
        {
            public override void Invoke(Action action)
            {
                action();
            }
        }
    }
}
