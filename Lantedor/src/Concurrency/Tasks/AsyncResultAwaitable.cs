/*
 * Turns a callback-style asynchronous result into something that can be awaited. Callback matches
 * the AsyncCallback signature, so it can be passed where such a callback is expected, and it
 * completes an internal TaskCompletionSource with the IAsyncResult. Awaiting resumes on the
 * captured context only when the constructor flag is true, and Value throws
 * InvalidOperationException until Callback has run.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
    public sealed class AsyncResultAwaitable
    {
        TaskCompletionSource<IAsyncResult> m_completion;
        Boolean m_continueOnCapturedContext;


        public IAsyncResult Value
        {
            get
            {
                if (m_completion != null && m_completion.Task.IsCompleted)
                {
                    return m_completion.Task.Result;
                }
                throw new InvalidOperationException("Operation is not completed.");
            }
        }

        public AsyncResultAwaitable(Boolean continueOnCapturedContext = true)
        {
            m_continueOnCapturedContext = continueOnCapturedContext;
            m_completion = new TaskCompletionSource<IAsyncResult>();
        }

        public ConfiguredTaskAwaitable<IAsyncResult>.ConfiguredTaskAwaiter GetAwaiter() => m_completion.Task.ConfigureAwait(m_continueOnCapturedContext).GetAwaiter();

        public void Callback(IAsyncResult asyncResult)
        {
            // TrySetResult keeps the first result, so later calls are ignored.
            m_completion.TrySetResult(asyncResult);
        }
    }
}
