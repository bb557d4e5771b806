using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Lantedor.Threading.Tasks
{
   #region TaskEx

   /// <summary>
   /// Extension methods to deal with tasks.
   /// </summary>
   public static class TaskEx
   {
      #region Static Data Members

      /// <summary>
      /// Gets a task that has already completed successfully.
      /// </summary>
      public static readonly Task CompletedTask;

      /// <summary>
      /// Returns a canceled Task. The task will be initialized with a
      /// CancellationToken that has been itself canceled.
      /// </summary>
      public static readonly Task CanceledTask;

      /// <summary>
      /// Gets a task that completed successfully with the value true as its result.
      /// </summary>
      public static readonly Task<bool> TrueTask;

      /// <summary>
      /// Gets a task that completed with the value false as its result.
      /// </summary>
      public static readonly Task<bool> FalseTask;

      /// <summary>
      /// Gets a task that completed with the value zero as its result.
      /// </summary>
      public static readonly Task<int> ZeroTask;

      #endregion

      #region Ctor


      /// <summary>
      /// Static constructor.
      /// </summary>
      static TaskEx()
      {
         var tcs = new TaskCompletionSource<VoidType>();
         tcs.SetCanceled();
         CanceledTask = tcs.Task;

         TrueTask = Task.FromResult(true);
         FalseTask = Task.FromResult(false);
         ZeroTask = Task.FromResult(0);

         CompletedTask = Task.CompletedTask;
      }

      #endregion

      #region Wrap

      /// <summary>
      /// Wraps the task into a new task that return the original task when it is completed.
      /// </summary>
      /// <remarks>
      /// This is really only useful until <see cref="Task{T}.Unwrap"/> has been called once on a task,
      /// after that, its already too late to wrap a task and see the original status.
      /// </remarks>
      public static Task<Task> Wrap(this Task task)
      {
         return task.ContinueWithInline(t => t);
      }

      /// <summary>
      /// Wraps the task into a new task that return the original task when it is completed.
      /// </summary>
      /// <remarks>
      /// This is really only useful until <see cref="Task{T}.Unwrap"/> has been called once on a task,
      /// after that, its already too late to wrap a task and see the original status.
      /// </remarks>
      public static Task<Task<T>> Wrap<T>(this Task<T> task)
      {
         return task.ContinueWithInline(t => t);
      }

      #endregion

      #region ReplicateState

      /// <summary>
      /// Replicates the state of this task into the given task completion source.
      /// </summary>
      public static void ReplicateState<T>(this Task<T> task, TaskCompletionSource<T> tcs)
      {
         CopyTaskStateToTcs(task, tcs);
      }

      public static void CopyTaskStateToTcs<T>(Task task, TaskCompletionSource<T> tcs)
      {
         var status = task.Status;
         switch (status)
         {
            case TaskStatus.RanToCompletion:
               var typedTask = task as Task<T>;
               tcs.TrySetResult(typedTask != null ? typedTask.Result : default(T));
               break;

            case TaskStatus.Canceled:
               tcs.TrySetCanceled();
               break;

            case TaskStatus.Faulted:
               tcs.TrySetException(task.Exception.InnerExceptions);
               break;
         }
      }

      #endregion

      #region NoCapture

      /// <summary>
      /// Returns a task that will no marshal back to the captured context.
      /// </summary>
      public static ConfiguredTaskAwaitable NoCapture(this Task task)
      {
         return task.ConfigureAwait(false);
      }

      public static ConfiguredTaskAwaitable<T> NoCapture<T>(this Task<T> task)
      {
         return task.ConfigureAwait(false);
      }

      #endregion

      #region ContinueWithInline

      public static Task ContinueWithInline(this Task task, Action<Task> action)
      {
         if (task.IsCompleted)
         {
            try
            {
               action(task);
            }
            catch (Exception e)
            {
               return FromException(e);
            }
            return task;
         }

         return task.ContinueWith(action, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      public static Task ContinueWithInline<T>(this Task<T> task, Action<Task<T>> action)
      {
         if (task.IsCompleted)
         {
            try
            {
               action(task);
            }
            catch (Exception e)
            {
               return FromException(e);
            }
            return task;
         }

         return task.ContinueWith(action, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      public static Task<TResult> ContinueWithInline<T, TResult>(this Task<T> task, Func<Task<T>, TResult> action)
      {
         if (task.IsCompleted)
         {
            try
            {
               return Task.FromResult(action(task));
            }
            catch (Exception e)
            {
               return FromException<TResult>(e);
            }
         }

         return task.ContinueWith(action, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      public static Task<TResult> ContinueWithInline<TResult>(this Task task, Func<Task, TResult> action)
      {
         if (task.IsCompleted)
         {
            try
            {
               return Task.FromResult(action(task));
            }
            catch (Exception e)
            {
               return FromException<TResult>(e);
            }
         }

         return task.ContinueWith(action, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }


      /// <summary>
      /// Same as <see cref="ContinueWithInline"/> but accepts a state value.
      /// </summary>
      public static Task ContinueWithInline(this Task task, Action<Task, object> action, object state)
      {
         if (task.IsCompleted)
         {
            try
            {
               action(task, state);
            }
            catch (Exception e)
            {
               return FromException(e);
            }
            return task;
         }

         return task.ContinueWith(action, state, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      /// <summary>
      /// Same as <see cref="ContinueWithInline"/> but accepts a state value.
      /// </summary>
      public static Task ContinueWithInline<T>(this Task<T> task, Action<Task<T>, object> action, object state)
      {
         if (task.IsCompleted)
         {
            try
            {
               action(task, state);
            }
            catch (Exception e)
            {
               return FromException(e);
            }
            return task;
         }

         return task.ContinueWith(action, state, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      /// <summary>
      /// Same as <see cref="ContinueWithInline"/> but accepts a state value.
      /// </summary>
      public static Task<TResult> ContinueWithInline<T, TResult>(this Task<T> task, Func<Task<T>, object, TResult> action, object state)
      {
         if (task.IsCompleted)
         {
            try
            {
               return Task.FromResult(action(task, state));
            }
            catch (Exception e)
            {
               return FromException<TResult>(e);
            }
         }

         return task.ContinueWith(action, state, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      /// <summary>
      /// Same as <see cref="ContinueWithInline"/> but accepts a state value.
      /// </summary>
      public static Task<TResult> ContinueWithInline<TResult>(this Task task, Func<Task, object, TResult> action, object state)
      {
         if (task.IsCompleted)
         {
            try
            {
               return Task.FromResult(action(task, state));
            }
            catch (Exception e)
            {
               return FromException<TResult>(e);
            }
         }

         return task.ContinueWith(action, state, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
      }

      #endregion

      #region ContinueWithInlineOrRethrow

      /// <summary>
      /// Attempts to continue with the task using inline continuation behavior.
      /// The new continuation exposes the result and failure of the current task.
      /// Any exception raised by the continuation action will be set into the continuation task result.
      /// </summary>
      public static Task ContinueWithInlineOrRethrow(this Task task, Action<Task> action)
      {
         var tcs = new TaskCompletionSource<VoidType>(action);

         task.ContinueWithInline((parent, s) =>
                                 {
                                    var currentTcs = (TaskCompletionSource<VoidType>)s;
                                    var currentAction = (Action<Task>)currentTcs.Task.AsyncState;
                                    try
                                    {
                                       if (parent.Status == TaskStatus.RanToCompletion)
                                       {
                                          currentAction(parent);
                                       }

                                       // Rethrow the parent stask exception
                                       CopyTaskStateToTcs(parent, currentTcs);
                                    }
                                    catch (Exception e)
                                    {
                                       currentTcs.TrySetException(e);
                                    }
                                 }, tcs);

         return tcs.Task;
      }

      /// <summary>
      /// Attempts to continue with the task using inline continuation behavior.
      /// The new continuation exposes the result and failure of the current task.
      /// Any exception raised by the continuation action will be set into the continuation task result.
      /// </summary>
      public static Task<TResult> ContinueWithInlineOrRethrow<TResult>(this Task task, Func<Task, TResult> action)
      {
         var tcs = new TaskCompletionSource<TResult>(action);

         task.ContinueWithInline((parent, s) =>
                                 {
                                    var currentTcs = (TaskCompletionSource<TResult>)s;
                                    var currentAction = (Func<Task, TResult>)currentTcs.Task.AsyncState;
                                    try
                                    {
                                       if (parent.Status == TaskStatus.RanToCompletion)
                                       {
                                          currentTcs.TrySetResult(currentAction(parent));
                                       }
                                       else
                                       {
                                          // Rethrow the parent task exception
                                          CopyTaskStateToTcs(parent, currentTcs);
                                       }
                                    }
                                    catch (Exception e)
                                    {
                                       currentTcs.TrySetException(e);
                                    }
                                 }, tcs);

         return tcs.Task;
      }

      /// <summary>
      /// Attempts to continue with the task using inline continuation behavior.
      /// The new continuation exposes the result and failure of the current task.
      /// Any exception raised by the continuation action will be set into the continuation task result.
      /// </summary>
      public static Task<TResult> ContinueWithInlineOrRethrow<T, TResult>(this Task<T> task, Func<Task<T>, TResult> action)
      {
         var tcs = new TaskCompletionSource<TResult>(action);

         task.ContinueWithInline((parent, s) =>
                                 {
                                    var currentTcs = (TaskCompletionSource<TResult>)s;
                                    var currentAction = (Func<Task<T>, TResult>)currentTcs.Task.AsyncState;
                                    try
                                    {
                                       if (parent.Status == TaskStatus.RanToCompletion)
                                       {
                                          currentTcs.TrySetResult(currentAction(parent));
                                       }
                                       else
                                       {
                                          // Rethrow the parent task exception
                                          CopyTaskStateToTcs(parent, currentTcs);
                                       }
                                    }
                                    catch (Exception e)
                                    {
                                       currentTcs.TrySetException(e);
                                    }
                                 }, tcs);

         return tcs.Task;
      }

      /// <summary>
      /// Attempts to continue with the task using inline continuation behavior.
      /// The new continuation exposes the result and failure of the current task.
      /// Any exception raised by the continuation action will be set into the continuation task result.
      /// </summary>
      public static Task<TResult> ContinueWithInlineOrRethrow<T, TResult>(this Task<T> task, Func<Task<T>, object, TResult> action, object state)
      {
         var tcs = new TaskCompletionSource<TResult>();
         var info = Tuple.Create(tcs, action, state);

         task.ContinueWithInline((parent, s) =>
                                 {
                                    var curr = (Tuple<TaskCompletionSource<TResult>, Func<Task<T>, object, TResult>, object>)s;
                                    var currentTcs = curr.Item1;
                                    var currentAction = curr.Item2;
                                    var currentState = curr.Item3;
                                    try
                                    {
                                       if (parent.Status == TaskStatus.RanToCompletion)
                                       {
                                          currentTcs.TrySetResult(currentAction(parent, currentState));
                                       }
                                       else
                                       {
                                          // Rethrow the parent task exception
                                          CopyTaskStateToTcs(parent, currentTcs);
                                       }
                                    }
                                    catch (Exception e)
                                    {
                                       currentTcs.TrySetException(e);
                                    }
                                 }, info);

         return tcs.Task;
      }

      #endregion

      #region Timeout

      /// <summary>
      /// Determines if and when the task should timeout. If the timeout occurs before the
      /// the parent task completes itself, the task completion source's exception will contain
      /// a <see cref="TimeoutException"/> is set as its exception so that all its continuations
      /// become faulted. If you still want to rethrow your own exception, wrap the task in another
      /// one that sets its <see cref="ContinueWithInlineOrRethrow"/>. Up to .Net 4.5, there was no built-in
      /// method for task that do not support cancellation tokens.
      /// </summary>
      /// <param name="task"> The task that times out. </param>
      /// <param name="timeout"> The amount of time to wait before timing out this task. </param>
      public static Task TimeoutAfter(this Task task, TimeSpan timeout, string timeoutExceptionMessage = "")
      {
         // No timeout needed.
         if ((timeout == Timeout.InfiniteTimeSpan) || task.IsCompleted)
         {
            return task;
         }

         // Error right away
         if (timeout == TimeSpan.Zero)
         {
            return FromException(new TimeoutException(timeoutExceptionMessage));
         }

         var timeoutTask = new TaskTimeout<VoidType>(task, timeout, timeoutExceptionMessage);

         return timeoutTask.Task;
      }

      /// <summary>
      /// Determines if and when the task should timeout. If the timeout occurs before the
      /// the parent task completes itself, the task completion source's exception will contain
      /// a <see cref="TimeoutException"/> is set as its exception so that all its continuations
      /// become faulted. If you still want to rethrow your own exception, wrap the task in another
      /// one that sets its <see cref="ContinueWithInlineOrRethrow"/>. Up to .Net 4.5, there was no built-in
      /// method for task that do not support cancellation tokens.
      /// </summary>
      /// <param name="task"> The task that times out. </param>
      /// <param name="timeout"> The amount of time to wait before timing out this task. </param>
      public static Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout, string timeoutExceptionMessage = "")
      {
         // No timeout needed.
         if ((timeout == Timeout.InfiniteTimeSpan) || task.IsCompleted)
         {
            return task;
         }

         // Error right away
         if (timeout == TimeSpan.Zero)
         {
            return FromException<T>(new TimeoutException(timeoutExceptionMessage));
         }

         var timeoutTask = new TaskTimeout<T>(task, timeout, timeoutExceptionMessage);

         return timeoutTask.Task;
      }

      private class TaskTimeout<T>
      {
         private readonly TaskCompletionSource<T> m_completion;
         private readonly Timer m_timer;
         private readonly string m_message;

         public Task<T> Task
         {
            get { return m_completion.Task; }
         }

         public TaskTimeout(Task task, TimeSpan timeout, string message)
         {
            m_completion = new TaskCompletionSource<T>();
            m_message = message;

            m_timer = new Timer(OnTaskTimeout, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            m_timer.Change(timeout, Timeout.InfiniteTimeSpan);

            ContinueWithInline(task, OnTaskCompleted, this);
         }

         private static void OnTaskCompleted(Task task, object state)
         {
            var self = (TaskTimeout<T>)state;
            self.m_timer.Dispose();
            var tcs = self.m_completion;
            CopyTaskStateToTcs(task, tcs);
         }

         // If this callback is called, it means that the wrapped task has
         // not ended up before the timer expired. The wrapping task must complete
         // with a TimeoutException. No need for thread synchronization, that's the
         // basic role of TaskCompletionSource.TrySetException.
         private static void OnTaskTimeout(object state)
         {
            var self = (TaskTimeout<T>)state;
            self.m_completion.TrySetException(string.IsNullOrEmpty(self.m_message) ? new TimeoutException() : new TimeoutException(self.m_message));
            self.m_timer.Dispose();
         }
      }

      #endregion

      #region WithCancellation

      /// <summary>
      /// Continues a task until its completion or the given cancelation token cancels.
      /// If the returned task is canceled, the original should be too.
      /// </summary>
      public static Task WithCancellation(this Task task, CancellationToken token)
      {
         if (!token.CanBeCanceled)
         {
            return task;
         }

         return WithCancellationInternal<VoidType>(task, token);
      }

      /// <summary>
      /// Continues a task until its completion or the given cancelation token cancels.
      /// If the returned task is canceled, the original should be too.
      /// </summary>
      public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken token)
      {
         if (!token.CanBeCanceled)
         {
            return task;
         }

         return WithCancellationInternal<T>(task, token);
      }

      private static Task<TResult> WithCancellationInternal<TResult>(Task task, CancellationToken token)
      {
         var tcs = new TaskCompletionSource<TResult>();

         // Fast path, if we're already canceled
         if (token.IsCancellationRequested)
         {
            tcs.TrySetCanceled();
         }
         else
         {
            // Put the script in a continue with to clean the registration once the result is available
            CancellationTokenRegistration? registration = null;

            // Register to cancel
            try
            {
               registration = token.Register(state => ((TaskCompletionSource<TResult>)state).TrySetCanceled(), tcs);
            }
            catch (ObjectDisposedException)
            {
               // The cancellation token source could have been disposed by another thread before it
               // raised the cancellation event.  In that case, we can treat this as a cancel
               tcs.TrySetCanceled();
            }

            if (registration.HasValue)
            {
               task.ContinueWithInline((parent, state) =>
                                       {
                                          registration.Value.Dispose();

                                          var innerTcs = (TaskCompletionSource<TResult>)state;
                                          CopyTaskStateToTcs(parent, innerTcs);
                                       }, tcs);
            }
         }

         return tcs.Task;
      }

      #endregion

      #region Exception handling helper methods

      #region FromException

      /// <summary>
      /// Creates a <see cref="Task" /> that's completed with a specified exception.
      /// </summary>
      /// <param name="ex">The exception.</param>
      /// <returns>A <see cref="Task"></see> that faulted with the given exception.</returns>
      public static Task FromException(Exception ex)
      {
         return Task.FromException(ex);
      }

      /// <summary>
      /// Creates a <see cref="Task{T0}"/> that's completed with a specified exception.
      /// </summary>
      /// <param name="ex">The exception.</param>
      /// <returns>A <see cref="Task{T0}"></see> that faulted with the given exception.</returns>
      public static Task<T> FromException<T>(Exception ex)
      {
         return Task.FromException<T>(ex);
      }

      #endregion

      #region CopyExceptionOnFail

      /// <summary>
      /// Copies the parent task exception into the given task completion source if the parent task completes with an exception.
      /// </summary>
      /// <typeparam name="T">Result of the provided task.</typeparam>
      /// <param name="task">Task attached to the exception to copy</param>
      /// <param name="tcs">Return task completion source.</param>
      public static void CopyExceptionOnFail<T>(this Task task, TaskCompletionSource<T> tcs)
      {
         task.OnException((t, s) => CopyTaskStateToTcs(t, (TaskCompletionSource<T>)s), tcs);
      }

      #endregion

      #region OnException

      /// <summary>
      /// Attaches a callback to only the parent task if it completes with an exception.
      /// </summary>
      public static void OnException(this Task task, Action<Task, object> handler, object state)
      {
         task.ContinueWith(
            handler,
            state,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
      }

      /// <summary>
      /// Gives the task back for call chaining.
      /// </summary>
      public static Task OnException(this Task task, Action<Exception> handler)
      {
         task.ContinueWith(
            (t, state) =>
            {
               if (t.IsFaulted)
               {
                  ((Action<Exception>)state)(TryUnwrap(t.Exception));
               }
               else
               {
                  ((Action<Exception>)state)(new TaskCanceledException());
               }
            },
            handler,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

         return task;
      }

      #endregion

      #region WaitOrRethrow

      /// <summary>
      /// Same as <see cref="Task.Wait"/>, but it throws the original exception instead of an <see cref="AggregateException"/>.
      /// </summary>
      [DebuggerHidden, DebuggerStepThrough]
      public static void WaitOrRethrow(this Task task)
      {
         task.GetAwaiter().GetResult();
      }

      /// <summary>
      /// Same as <see cref="Task{TResult}.Result"/>, but it throws the original exception instead of an
      /// <see cref="AggregateException"/>.
      /// </summary>
      [DebuggerHidden, DebuggerStepThrough]
      public static T GetResultOrRethrow<T>(this Task<T> task)
      {
         return task.GetAwaiter().GetResult();
      }

      /// <summary>
      /// Gets a value indicating whether the <see cref="Task"/> has Faulted or was Cancelled.
      /// </summary>
      public static bool IsFaultedOrCancelled(this Task task)
      {
         switch (task.Status)
         {
            case TaskStatus.Canceled:
            case TaskStatus.Faulted:
               return true;

            case TaskStatus.RanToCompletion:
               return false;

            default:
               throw new InvalidOperationException("Task is not completed");
         }
      }

      /// <summary>
      /// Gets a <see cref="System.Exception"/> obtained from the <see cref="Task"/> if any.
      /// Returns a <see cref="TaskCanceledException"/> if the <see cref="Task"/> was Cancelled.
      /// </summary>
      public static Exception GetFaultOrCanceledException(this Task task)
      {
         switch (task.Status)
         {
            case TaskStatus.RanToCompletion:
               return null;

            case TaskStatus.Canceled:
               return new TaskCanceledException();

            case TaskStatus.Faulted:
               return TryUnwrap(task.Exception);

            default:
               throw new InvalidOperationException("Task is not completed");
         }
      }

      /// <summary>
      /// If an exception is an aggregate exception with one and only one inner exception, the inner exception
      /// replaces it.
      /// </summary>
      public static void Unwrap(ref Exception ex)
      {
         if (ex is AggregateException aggex)
         {
            Exception inner;
            if ((inner = TryUnwrap(aggex)) != null)
            {
               ex = inner;
            }
         }
      }

      public static Exception TryUnwrap(this AggregateException exception, bool recursive = false)
      {
         if (exception?.InnerExceptions != null && exception.InnerExceptions.Count == 1)
         {
            var e = exception.InnerException;
            if (recursive && e is AggregateException aggex)
            {
               Exception innerEx;
               if ((innerEx = TryUnwrap(aggex, recursive: true)) != null)
               {
                  e = innerEx;
               }
            }

            return e;
         }

         return exception;
      }

      #endregion

      #endregion

      #region WhenAllOrThrowOnFirstException (callback based)

      public static Task WhenAllOrThrowOnFirstException(params Task[] tasks)
      {
         return WhenAllOrThrowOnFirstException((IEnumerable<Task>)tasks);
      }

      public static async Task WhenAllOrThrowOnFirstException(IEnumerable<Task> tasks)
      {
         var remainingTasks = tasks.ToList();

         while (remainingTasks.Count > 0)
         {
            for (int i = 0; i < remainingTasks.Count; i++)
            {
               if (remainingTasks[i].IsCompleted)
               {
                  remainingTasks[i].WaitOrRethrow();
                  remainingTasks.RemoveAt(i);
                  i--;

                  if (remainingTasks.Count == 0)
                  {
                     return;
                  }
               }
            }

            await Task.WhenAny(remainingTasks).ConfigureAwait(false);
         }
      }

      #endregion

      #region Awaiters

      /// <summary>
      /// Returns an awaiter that resumes the execution on the given dispatcher thread.
      /// </summary>
      public static DispatcherSwitchAwaiter SwitchToThread(this Dispatcher dispatcher)
      {
         return new DispatcherSwitchAwaiter(dispatcher);
      }

      /// <summary>
      /// Allows awaiting a task scheduler to resume the execution on it.
      /// </summary>
      public static TaskSchedulerAwaiter GetAwaiter(this TaskScheduler scheduler)
      {
         return GetAwaiter(scheduler, false);
      }

      /// <summary>
      /// Allows awaiting a task scheduler to resume the execution on it, optionally forcing the switch.
      /// </summary>
      public static TaskSchedulerAwaiter GetAwaiter(this TaskScheduler scheduler, bool forceSwitch)
      {
         return new TaskSchedulerAwaiter(scheduler, forceSwitch);
      }

      #region DispatcherSwitchAwaiter

      public class DispatcherSwitchAwaiter : INotifyCompletion
      {
         private readonly Dispatcher m_dispatcher;

         #region Ctor

         internal DispatcherSwitchAwaiter(Dispatcher d)
         {
            m_dispatcher = d;
         }

         public bool IsCompleted
         {
            get { return m_dispatcher.CheckAccess(); }
         }

         public DispatcherSwitchAwaiter GetAwaiter()
         {
            return this;
         }

         public void OnCompleted(Action continuation)
         {
            m_dispatcher.BeginInvoke(continuation);
         }

         public void GetResult()
         {
         }

         #endregion
      }

      #endregion

      #region TaskSchedulerAwaiter

      public sealed class TaskSchedulerAwaiter : INotifyCompletion
      {
         private readonly TaskFactory m_factory;
         private readonly bool m_forceSwitch;

         public bool IsCompleted
         {
            get
            {
               if (m_forceSwitch)
               {
                  return false;
               }

               var current = TaskScheduler.Current;
               if (Equals(current, TaskScheduler.Default) && !Thread.CurrentThread.IsThreadPoolThread)
               {
                  return false;
               }

               return Equals(current, m_factory.Scheduler);
            }
         }

         public TaskSchedulerAwaiter(TaskScheduler scheduler, bool forceSwitch = false)
         {
            m_forceSwitch = forceSwitch;
            m_factory = new TaskFactory(
                                        CancellationToken.None,
                                        TaskCreationOptions.DenyChildAttach,
                                        TaskContinuationOptions.None,
                                        scheduler);
         }

         public TaskSchedulerAwaiter GetAwaiter()
         {
            return this;
         }

         public void OnCompleted(Action continuation)
         {
            m_factory.StartNew(continuation);
         }

         public void GetResult()
         {
         }
      }

      #endregion

      #endregion

      #region Wait and others for silentless fire and forget

      /// <summary>
      /// Waits on this task to complete without handling exceptions.
      /// </summary>
      /// <param name="timeout">The time to wait, or null to wait forever.</param>
      /// <returns>True if the task completed.</returns>
      public static bool WaitSilent(this Task task, TimeSpan? timeout = null)
      {
         if (!task.IsCompleted)
         {
            return task.Wrap().Wait(timeout ?? Timeout.InfiniteTimeSpan);
         }

         return true;
      }

      /// <summary>
      /// Returns true if the task timed out (i.e. the <see cref="Task.Exception"/> is a <see cref="TimeoutException"/>).
      /// </summary>
      public static bool HasTimedOut(this Task task)
      {
         // It can't have a timeout if there is no exception
         if (task.Exception == null)
         {
            return false;
         }

         return task.Exception.InnerException is TimeoutException;
      }

      /// <summary>
      /// Returns a task that is true when the task has completed and false if it has timed out.
      /// The returned task cannot fail i.e. it will never enter <see cref="TaskStatus.Faulted"/> state.
      /// </summary>
      public static Task<bool> WaitAsync(this Task task, TimeSpan timeout)
      {
         return task.TimeoutAfter(timeout).ContinueWithInline(t => !t.HasTimedOut());
      }

      #endregion

      #region APM Pattern
      
      public static void FireAndForget(this Task task)
      {
      }

      /// <summary>
      /// Exposes the given task as an <see cref="IAsyncResult"></see>, suitable for consumption in calls
      /// to BeginX/EndX from the CCR or old style programming.
      /// </summary>
      public static IAsyncResult ToVoidApm(this Task task, AsyncCallback callback, object state)
      {
         return ToApm(
                      task
                         .ContinueWithInline(
                                             (t, s) =>
                                             {
                                                t.WaitOrRethrow();
                                                return VoidType.Value;
                                             }, state), callback, state);
      }

      /// <summary>
      /// Completes the pending asynchronous operation previously started with <see cref="ToVoidApm"/>.
      /// </summary>
      public static void EndVoidApmCall(IAsyncResult ar)
      {
         EndApmCall<VoidType>(ar);
      }

      /// <summary>
      /// Exposes the given task as an <see cref="IAsyncResult"/>, suitable for consumption in calls
      /// to BeginX/EndX from the CCR or old style programming.
      /// </summary>
      public static IAsyncResult ToApm<TResult>(this Task<TResult> task, AsyncCallback callback, object state)
      {
         if (task.Status == TaskStatus.RanToCompletion)
         {
            var ar = new AsyncResult<TResult>(callback, state);
            Task.Run(() => ar.Complete(task.Result));
            return ar;
         }

         Task<TResult> effectiveTask = task;

         if (task.AsyncState != state)
         {
            // If the states don't match, we need to replicate this task into a new task with the right values
            var tcs = new TaskCompletionSource<TResult>(state);

            task.ContinueWithInline((t, innerState) =>
                                    {
                                       var tcsInner = (TaskCompletionSource<TResult>)innerState;
                                       t.ReplicateState(tcsInner);
                                    }, tcs);

            effectiveTask = tcs.Task;
         }

         if (callback != null)
         {
            effectiveTask.ContinueWith(
                                       (t, s) => ((AsyncCallback)s)(t), callback);
         }

         return effectiveTask;
      }

      /// <summary>
      /// Completes the pending asynchronous operation previously started with <see cref="ToApm{TResult}"/>.
      /// </summary>
      public static TResult EndApmCall<TResult>(IAsyncResult asyncResult)
      {
         if (asyncResult is Task<TResult> task)
         {
            return task.GetResultOrRethrow();
         }

         return ((AsyncResult<TResult>)asyncResult).EndInvoke();
      }
      #endregion

      #region CancellationTokenSource extensions

      /// <summary>
      /// Cancel a <see cref="CancellationTokenSource"/> without bubble up exception when source.Cancel failed.
      /// </summary>
      /// <param name="cts"><see cref="CancellationTokenSource"/> to cancel</param>
      /// <returns>True in case when the <see cref="CancellationTokenSource"/> was cancelled successfully </returns>
      public static bool SafeCancel(this CancellationTokenSource cts)
      {
         Guard.ArgumentNotNull(cts, "cts");

         try
         {
            bool cancelled = cts.IsCancellationRequested;
            if (!cancelled)
            {
               cts.Cancel();
            }
            return !cancelled;
         }
         catch
         {
            return false;
         }
      }

      #endregion

   }

   #endregion
}
