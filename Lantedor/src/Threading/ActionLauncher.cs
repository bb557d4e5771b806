/*
 * Runs an action on a new background thread or a pool thread and returns an AsyncResult, which the
 * worker completes with null on success or with the caught exception on failure. EndExecute passes
 * that object to its EndInvoke, so it must receive what BeginExecute returned.
 */
using System;
using System.Threading;

namespace Lantedor.Threading
{
    /// <summary>
    /// Helper class. Use the Begin/EndExecute methods to manage full compatibility 
    /// in .NET Core with Action when passing exceptions.
    /// </summary>
    public static class ActionLauncher
    {
        public static IAsyncResult BeginExecute(Action action, ExecutionMode mode, AsyncCallback callback, object state)
        {
            var asyncResult = new AsyncResult(callback, state);

            if (mode == ExecutionMode.BackgroundThread)
            {
                ExecuteInBackgroundThread(action, asyncResult);
            }
            else if (mode == ExecutionMode.ThreadPool)
            {
                ExecuteInThreadPool(action, asyncResult);
            }
            else
            {
                // Any other mode throws before work starts, so nothing is returned.
                throw new NotImplementedException();
            }

            return asyncResult;
        }

        /// <summary>
        /// The cast throws InvalidCastException for any IAsyncResult not created by BeginExecute.
        /// </summary>
        public static void EndExecute(IAsyncResult asyncResult)
        {
            ((AsyncResult)asyncResult).EndInvoke();
        }

        #region Private methods

        private static void ExecuteInBackgroundThread(Action action, AsyncResult asyncResult)
        {
            var thread = new Thread(() =>
            {
                // Catching every exception keeps a failure from escaping the thread, where it
                // would end the process; the result carries it instead.
                try
                {
                    action.Invoke();
                    asyncResult.Complete(null);
                }
                catch (Exception e)
                {
                    asyncResult.Complete(e);
                }
            });

            // A background thread does not keep the process alive on exit.
            thread.IsBackground = true;
            thread.Name = "ActionLauncher";
            thread.Start();
        }

        private static void ExecuteInThreadPool(Action action, AsyncResult asyncResult)
        {
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    action.Invoke();
                    asyncResult.Complete(null);
                }
                catch (Exception e)
                {
                    asyncResult.Complete(e);
                }
            });
        }

        #endregion
    }
}
