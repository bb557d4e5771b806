using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lantedor.Threading;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Contains extension methods for the Callflows library.
    /// </summary>
    public static class Callflow
    {
        #region Execute and BeginExecute

        /// <summary>
        /// Executes the call flow until it completes, aborts or throws an exception.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <returns>The return value of the callflow.</returns>
        public static object Execute(this IEnumerator<IContinuation> callflow)
        {
            var ar = BeginExecute(callflow, null, null);
            return ar.EndExecute();
        }

        /// <summary>
        /// Synchronously runs a callflow on the caller thread until the callflow enters a state
        /// in which it waits for an asynchronous callback or completes in its entierty.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <returns>The return value of the callflow.</returns>
        /// <remarks>See the documentation provided for BeginExecuteNow</remarks>
        public static object ExecuteNow(this IEnumerator<IContinuation> callflow)
        {
            var ar = BeginExecuteNow(callflow, null);
            return ar.EndExecute();
        }


        /// <summary>
        /// Executes the call flow until it completes, aborts or times out.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <param name="millisecondsTimeout">The timeout before the callflow is aborted.</param>
        /// <returns>The return value of the callflow.</returns>
        /// <exception cref="TimeoutException">Thrown when the callflow could not return before the timeout.</exception>
        public static object Execute(this IEnumerator<IContinuation> callflow, int millisecondsTimeout)
        {
            var ar = callflow.BeginExecute(null, null, millisecondsTimeout);
            return ar.EndExecute();
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object)"/>
        public static ICallFlowAsyncResult BeginExecute(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback)
        {
            return BeginExecute(callflow, callback, null);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object)"/>
        public static ICallFlowAsyncResult BeginExecute(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback, int millisecondsTimeout)
        {
            return BeginExecute(callflow, callback, null, millisecondsTimeout, false);
        }


        /// <summary>
        /// Begins to execute the call flow asynchronously. The execution continues until it
        /// completes, aborts or times out.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <param name="callback">The callback to invoke when the callflow complets execution.</param>
        /// <param name="millisecondsTimeout">The timeout for the callflow in milliseconds. If the callflow
        /// doesn't complete by then, it is aborted.</param>
        /// <param name="executeNow">
        /// If set to True, the callflow starts executing on the calling thread.
        /// If set to False, the callflow is queued up for execution in the threadpool and this method returns immediately.
        /// </param>
        /// <returns>The <see cref="ICallFlowAsyncResult"/> that can be used to track the callflow execution.</returns>
        public static ICallFlowAsyncResult BeginExecute(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback, int millisecondsTimeout, bool executeNow)
        {
            return BeginExecute(callflow, callback, null, millisecondsTimeout, executeNow);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object, int, bool)"/>
        public static ICallFlowAsyncResult BeginExecute(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback, object state)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state), false);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object, int, bool)"/>
        public static ICallFlowAsyncResult BeginExecuteNow(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, null), true);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object, int, bool)"/>
        public static ICallFlowAsyncResult BeginExecute(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback, object state, int millisecondsTimeout)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state, millisecondsTimeout), false);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, int, bool)"/>
        public static ICallFlowAsyncResult BeginExecute(this IEnumerator<IContinuation> callflow, CallFlowAsyncCallback callback, object state, int millisecondsTimeout, bool executeNow)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state, millisecondsTimeout), executeNow);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object)"/>
        public static ICallFlowAsyncResult BeginInvoke(this IEnumerator<IContinuation> callflow, AsyncCallback callback, object state)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state), false);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object, int)"/>
        public static ICallFlowAsyncResult BeginInvoke(this IEnumerator<IContinuation> callflow, AsyncCallback callback, object state, int millisecondsTimeout)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state, millisecondsTimeout), false);
        }


        /// <inheritdoc cref="BeginExecuteNow(IEnumerator{IContinuation}, CallFlowAsyncCallback)"/>
        public static ICallFlowAsyncResult BeginInvokeNow(this IEnumerator<IContinuation> callflow, AsyncCallback callback, object state)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state), true);
        }

        /// <inheritdoc cref="BeginExecute(IEnumerator{IContinuation}, CallFlowAsyncCallback, object, int, bool)"/>
        public static ICallFlowAsyncResult BeginInvoke(this IEnumerator<IContinuation> callflow, AsyncCallback callback, object state, int millisecondsTimeout, bool executeNow)
        {
            return BeginExecute(callflow, new CallFlowAsyncResult(callback, state, millisecondsTimeout), executeNow);
        }

        private static ICallFlowAsyncResult BeginExecute(IEnumerator<IContinuation> callflow, CallFlowAsyncResult asyncResult, bool executeNow)
        {
            var context = new CallFlowContext(callflow, asyncResult);
            asyncResult.Context = context;

            if (executeNow)
            {
                context.Continue();
            }
            else
            {
#pragma warning disable IDISP005 // Return type should indicate that the value should be disposed.
                ThreadPool.QueueUserWorkItem(o => { context.Continue(); });
#pragma warning restore IDISP005 // Return type should indicate that the value should be disposed.
            }

            return asyncResult;
        }
        #endregion

        /// <summary>
        /// Creates a new instance of the <see cref="CallFlowContinuation"/> class.
        /// </summary>
        /// <param name="callflow">callflow is used in the CallFlowContinuation constructor.</param>
        /// <param name="executeNow">executenow is used in the CallFlowContinuation constructor.</param>
        /// <returns>The new instance of the <see cref="CallFlowContinuation"/> class.</returns>
        public static CallFlowContinuation CreateContinuation(this IEnumerator<IContinuation> callflow, bool executeNow)
        {
            return new CallFlowContinuation(callflow, executeNow);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CallFlowContinuation"/> class.
        /// </summary>
        /// <param name="callflow">callflow is used in the CallFlowContinuation constructor.</param>
        /// <returns>The new instance of the <see cref="CallFlowContinuation"/> class.</returns>
        public static CallFlowContinuation CreateContinuation(this IEnumerator<IContinuation> callflow)
        {
            return new CallFlowContinuation(callflow);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CallFlowContinuation"/> class.
        /// </summary>
        /// <param name="callflow">callflow is used in the CallFlowContinuation constructor.</param>
        /// <param name="millisecondsTimeout">millisecondsTimeout is used in the CallFlowContinuation constructor.</param>
        /// <returns>The new instance of the <see cref="CallFlowContinuation"/> class.</returns>
        public static CallFlowContinuation CreateContinuation(this IEnumerator<IContinuation> callflow, int millisecondsTimeout)
        {
            return new CallFlowContinuation(callflow, millisecondsTimeout);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CallFlowContinuation"/> class.
        /// </summary>
        /// <param name="callflow">callflow is used in the CallFlowContinuation constructor.</param>
        /// <param name="millisecondsTimeout">millisecondsTimeout is used in the CallFlowContinuation constructor.</param>
        /// <param name="executeNow">executenow is used in the CallFlowContinuation constructor.</param>
        /// <returns>The new instance of the <see cref="CallFlowContinuation"/> class.</returns>
        public static CallFlowContinuation CreateContinuation(this IEnumerator<IContinuation> callflow, int millisecondsTimeout, bool executeNow)
        {
            return new CallFlowContinuation(callflow, millisecondsTimeout, executeNow);
        }

        /// <summary>
        /// Creates a new instance of the <see cref="SleepContinuation"/> class.
        /// </summary>
        /// <param name="millisecondsDelay">millisecondsDelay is used in the SleepContinuation constructor.</param>
        /// <returns>The new instance of the <see cref="SleepContinuation"/> class.</returns>
        public static SleepContinuation Sleep(int millisecondsDelay)
        {
            return new SleepContinuation(millisecondsDelay);
        }

        /// <inheritdoc cref="JoinCallflow" />
        public static CallflowJoinContinuation Join(params IEnumerator<IContinuation>[] callflows)
        {
            return new CallflowJoinContinuation(JoinCallflow(callflows));
        }

        /// <summary>
        /// Creates a new intermediate callflow to join on multiple child callflows and then complete itself.
        /// </summary>
        /// <param name="callflows">The child callflows.</param>
        /// <returns>A new intermediate callflow.</returns>
        /// <example>
        /// public void Main()
        /// {
        ///     Callflow.Join(ChildCallflow(), ChildCallflow()).Execute();
        /// }
        /// 
        /// public IEnumerator{IContinuation} ChildCallflow()
        /// {
        ///     // Do something...
        ///     yield return new SleepContinuation(1000);
        /// }
        /// </example>
        public static IEnumerator<IContinuation> JoinCallflow(params IEnumerator<IContinuation>[] callflows)
        {
            var asyncResults = new List<ICallFlowAsyncResult>(callflows.Length);
            var asyncContinuations = new List<AsyncContinuation>(callflows.Length);

            foreach (var callflow in callflows)
            {
                var asyncContinuation = new AsyncContinuation();
                var asyncResult = callflow.BeginInvoke(asyncContinuation.Callback, null);

                asyncContinuations.Add(asyncContinuation);
                asyncResults.Add(asyncResult);
            }

            foreach (var asyncContinuation in asyncContinuations)
            {
                yield return asyncContinuation;
            }
            yield return new CallFlowReturn(asyncResults);
        }

        /// <summary>
        /// Returns an intermediate callflow continuation when any of left or right continuations are met.
        /// </summary>
        /// <param name="left">The left continuation.</param>
        /// <param name="right">The right continuation.</param>
        /// <returns>The wait any continuation.</returns>
        public static WaitAnyContinuation Or(
            this Continuation left,
            Continuation right)
        {
            var continuations = new ContinuationBase[] { left, right };
            return new WaitAnyContinuation(continuations);
        }

        /// <summary>
        /// Returns an intermediate callflow continuation when any of left or right continuations are met.
        /// </summary>
        /// <param name="left">The left continuation.</param>
        /// <param name="right">The right continuations.</param>
        /// <returns>The wait any continuation.</returns>
        public static WaitAnyContinuation Or(
            this Continuation left,
            params Continuation[] right)
        {
            if (right == null || right.Length < 1)
            {
                throw new ArgumentException("Collection should have two or more items.");
            }

            var continuations = new Continuation[1 + right.Length];
            continuations[0] = left;
            for (int i = 0; i < right.Length; i++)
            {
                continuations[i + 1] = right[i];
            }

            var resultContinuations = (ContinuationBase[])continuations;
            return new WaitAnyContinuation(resultContinuations);
        }

        /// <summary>
        /// Creates a continuation for a task.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <returns>The task continuation.</returns>
        public static TaskContinuation CreateContinuation(this System.Threading.Tasks.Task task)
        {
            return new TaskContinuation(task);
        }

        /// <summary>
        /// Creates a continuation for a task.
        /// </summary>
        /// <typeparam name="T">The type of task result.</typeparam>
        /// <param name="task">The task.</param>
        /// <returns>The task continuation.</returns>
        public static TaskContinuation<T> CreateContinuation<T>(this System.Threading.Tasks.Task<T> task)
        {
            return new TaskContinuation<T>(task);
        }

        /// <summary>
        /// Executes the callflow and returns a task that completes with the return value of the callflow.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <param name="startSynchronous">If set to True, the callflow starts executing on the calling thread;
        /// otherwise it is started on the thread pool.</param>
        /// <returns>A task that completes when the callflow completes.</returns>
        public static System.Threading.Tasks.Task<object> ExecuteAsync(this IEnumerator<IContinuation> callflow, bool startSynchronous = false)
        {
            var completionSource = new System.Threading.Tasks.TaskCompletionSource<object>();
            var asyncResult = new CallFlowAsyncResult(new CallFlowAsyncCallback(OnExecuteAsyncCompleted), completionSource);
            var context = new CallFlowContext(callflow, asyncResult);
            asyncResult.Context = context;

            if (startSynchronous)
            {
                context.Continue();
            }
            else
            {
                ActionInvoker.ThreadPool.Invoke(new Action(context.Continue));
            }

            return completionSource.Task;
        }

        private static void OnExecuteAsyncCompleted(ICallFlowAsyncResult asyncResult)
        {
            var callFlowAsyncResult = (CallFlowAsyncResult)asyncResult;
            callFlowAsyncResult.EndInvokeSilent();

            var completionSource = (System.Threading.Tasks.TaskCompletionSource<object>)callFlowAsyncResult.AsyncState;
            var exception = callFlowAsyncResult.Exception;
            if (exception != null)
            {
                completionSource.TrySetException(exception);
                return;
            }

            completionSource.TrySetResult(callFlowAsyncResult.Context.Result);
        }

        /// <summary>
        /// Gets an awaiter that executes the callflow.
        /// </summary>
        /// <param name="callflow">The callflow to execute.</param>
        /// <returns>The awaiter of the callflow execution.</returns>
        public static System.Runtime.CompilerServices.TaskAwaiter<object> GetAwaiter(this IEnumerator<IContinuation> callflow)
        {
            return ExecuteAsync(callflow, false).GetAwaiter();
        }

        /// <summary>
        /// Gets an awaiter that completes when the continuation is met.
        /// </summary>
        /// <param name="continuation">The continuation to wait for.</param>
        /// <returns>The awaiter of the continuation.</returns>
        public static System.Runtime.CompilerServices.TaskAwaiter GetAwaiter(this IContinuation continuation)
        {
            return ((System.Threading.Tasks.Task)ExecuteAsync(ContinuationAwaiterCallflow(continuation), false)).GetAwaiter();
        }

        private static IEnumerator<IContinuation> ContinuationAwaiterCallflow(IContinuation continuation)
        {
            yield return continuation;
        }
    }
}
