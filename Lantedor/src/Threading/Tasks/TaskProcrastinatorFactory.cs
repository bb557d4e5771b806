using System;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Threading.Tasks
{
    /// <summary>
    /// Extension Methods For Tasks To Support The Procrastination Patern
    /// </summary>
    public static class TaskProcrastinatorFactory
    {
        /// <summary>
        /// Extension Method That Always Executes The Last Action
        /// </summary>
        /// <param name="functionToProcrastinate">The method to execute.</param>
        /// <param name="delay">The delay.</param>
        /// <param name="token">The cancel token.</param>
        /// <returns>Task that completes when the action is completed.</returns>
        public static Task Procrastinate(
            this Func<Task> functionToProcrastinate,
            TimeSpan delay,
            CancellationToken token = default (CancellationToken))
        {
            return ProcrastinateAction(delay, (cancellationToken) => functionToProcrastinate(), token);
        }

        /// <summary>
        /// Extension Method That Always Executes The Last Action
        /// </summary>
        /// <param name="functionToProcrastinate">The method to execute.</param>
        /// <param name="delay">The delay.</param>
        /// <param name="token">The cancel token.</param>
        /// <returns>Task that completes when the action is completed.</returns>
        public static Task Procrastinate(
            this Func<CancellationToken, Task> functionToProcrastinate,
            TimeSpan delay,
            CancellationToken token = default (CancellationToken))
        {            
            return ProcrastinateAction( delay, functionToProcrastinate, token );
        }

        /// <summary>
        /// Wait and execute task 
        /// </summary>
        /// <param name="delay">The delay to wait.</param>
        /// <param name="actionToProcrastinate">The method to execute</param>
        /// <param name="token">The cancel token.</param>
        /// <returns></returns>
        public static Task ProcrastinateAction(TimeSpan delay,
            Func<CancellationToken, Task> actionToProcrastinate, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();

            Task.Delay(delay, token).OnException(e => tcs.TrySetException(e)).ContinueWith(
                    _ =>
                    {
                        var action = actionToProcrastinate;
                        if (action == null)
                        {
                            return;
                        }

                        action(token)
                            .OnException(e =>
                            {
                                IntanceLogger.TraceError(string.Format("Exception while executing the callback. Exception:               {0}", e));
                                tcs.TrySetException(e);
                            })
                            .ContinueWith(__ =>
                            {
                                tcs.TrySetResult(true);
                            }, token)
                            .OnException(e => tcs.TrySetException(e))
                            .FireAndForget();
                    }, token).OnException(e => tcs.TrySetException(e));
            return tcs.Task;
        }

        static readonly ILogger IntanceLogger = GlobalLogManager.GetClassLogger(typeof(TaskProcrastinatorFactory));
    }
}
