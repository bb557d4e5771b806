using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    /// <summary>
    /// Contains extensions method <see cref="WaitHandle"/>.
    /// </summary>
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Returns a <see cref="Task"/> based on the provided <see cref="WaitHandle"/>.
        /// </summary>
        /// <param name="handle">Wait handle.</param>
        /// <returns>Task based on the wait handle.</returns>
        public static Task AsTask(this WaitHandle handle)
        {
            return AsTask(handle, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Returns a <see cref="Task"/> based on the provided <see cref="WaitHandle"/>.
        /// </summary>
        /// <param name="handle">Wait handle.</param>
        /// <param name="timeout">Timeout before the task times out.</param>
        /// <returns>Task based on the wait handle.</returns>
        public static Task AsTask(this WaitHandle handle, TimeSpan timeout)
        {
            var taskCompletionSource = new TaskCompletionSource<Object>();

            RegisteredWaitHandle registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (state, timedOut) =>
                {
                    var taskSource = (TaskCompletionSource<Object>)state;
                    if (timedOut)
                    {
                        taskSource.TrySetCanceled();
                    }
                    else
                    {
                        taskSource.TrySetResult(null);
                    }
                },
                taskCompletionSource,
                timeout,
                executeOnlyOnce: true);

            taskCompletionSource.Task.ContinueWith((_, state) => ((RegisteredWaitHandle)state).Unregister(null),
                registeredHandle,
                TaskScheduler.Default);

            return taskCompletionSource.Task;
        }
    }
}
