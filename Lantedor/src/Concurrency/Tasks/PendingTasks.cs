/*
 * Tracks TaskCompletionSource objects under Guid keys so they can later be completed, failed or
 * cancelled by id. Every completion path first removes the entry under the lock, so only the first
 * call for an id completes it and later calls do nothing. Disposal cancels whatever is still
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.Threading;
using Lantedor.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
	public class PendingTasks<TResult> : PendingTasksBase
	{
		private readonly Dictionary<Guid, PendingTask> m_pendingOperations;
		private readonly object m_lock = new object();

		public PendingTasks()
		{
			m_pendingOperations = new Dictionary<Guid, PendingTask>();
		}

		private static readonly Action<TaskCompletionSource<TResult>, TResult> s_cachedSuccessAction = (tcs, res) => tcs.TrySetResult(res);

		private static readonly Action<TaskCompletionSource<TResult>, VoidType> s_cachedCancelAction = (tcs, res) => tcs.TrySetCanceled();

		private static readonly Action<TaskCompletionSource<TResult>, Exception> s_cachedFailAction = (tcs, ex) => tcs.TrySetException(ex);

		public Guid Add(TaskCompletionSource<TResult> completion, bool completeSynchronously = false, TimeSpan? timeout = default)
		{
			PendingTask pendingTask = new PendingTask()
			{
				CompleteSynchronously = completeSynchronously,
				Tcs = completion,
				Id = Guid.NewGuid(),
				Owner = this
			};

			lock (m_lock)
			{
				m_pendingOperations.Add(pendingTask.Id, pendingTask);
				// A null or non-positive timeout schedules nothing, so the task stays pending
				// until it is completed, failed, cancelled or disposed.
				if (timeout > TimeSpan.Zero)
				{
					pendingTask.TimeoutHandle = TimeoutScheduler.QueueWorkItem((innerTask) =>
					{
						Fail(innerTask.Id, new TimeoutException());
					}, pendingTask, timeout.Value);

				}
			}

			// Runs once the task finishes by any route, including direct use of the source. Cancel
			// then drops the entry and its timeout, and TrySetCanceled has no effect on the
			// already-finished task.
			completion.Task.ContinueWithInline((t, s) =>
			{
				var taskInfo = (PendingTask)s;
				taskInfo.Owner.Cancel(taskInfo.Id);
			}, pendingTask);

			return pendingTask.Id;
		}

		private PendingTask RemoveTask(Guid id)
		{
			PendingTask pendingTask;
			lock (m_lock)
			{
				m_pendingOperations.TryGetValue(id, out pendingTask);
				m_pendingOperations.Remove(id);
			}
			return pendingTask;
		}

		public void Complete(Guid id, TResult result)
		{
			this.CompleteTask(id, s_cachedSuccessAction, result);
		}

		public void Cancel(Guid id)
		{
			this.CompleteTask(id, s_cachedCancelAction, VoidType.Value);
		}

		public void Fail(Guid id, Exception ex)
		{
			this.CompleteTask(id, s_cachedFailAction, ex);
		}

		/// <summary>
		/// RemoveTask returns null for an unknown or already-removed id, so duplicate or late
		/// completions are ignored.
		/// </summary>
		private void CompleteTask<T>(Guid id, Action<TaskCompletionSource<TResult>, T> completeAction, T state)
		{
			var pendingTask = RemoveTask(id);
			pendingTask?.DoCompletion(completeAction, state);
		}

		public void CancelAllPendingTasks()
		{
			List<PendingTask> copyOfTcs;
			lock (m_lock)
			{
				// The entries are snapshotted and cleared under the lock, then completed outside
				// it, so completion callbacks run without the lock held.
				copyOfTcs = m_pendingOperations.Values.ToList();
				m_pendingOperations.Clear();
			}

			foreach (var taskInfo in copyOfTcs)
			{
				taskInfo.DoCompletion(s_cachedCancelAction, VoidType.Value);
			}
		}

		protected override void OnDispose()
		{
			CancelAllPendingTasks();
			base.OnDispose();
		}

		private class PendingTask
		{
			public TaskCompletionSource<TResult> Tcs;
			public bool CompleteSynchronously;
			public Lantedor.Threading.ScheduledWorkHandle TimeoutHandle;
			public Guid Id;
			public PendingTasks<TResult> Owner;

			internal void DoCompletion<T>(Action<TaskCompletionSource<TResult>, T> completeAction, T state)
			{
				// Stops the scheduled timeout, if any, so it does not fire after the task is
				// settled.
				TimeoutHandle?.Cancel();
				if (CompleteSynchronously)
				{
					completeAction(Tcs, state);
				}
				else
				{
					// Here the source is completed from a thread-pool task rather than on the
					// caller's thread, and an already-finished task is skipped.
					if (!Tcs.Task.IsCompleted)
					{
						Task.Run(() => completeAction(Tcs, state));
					}
				}
			}
		}
	}

	public abstract class PendingTasksBase : Disposable
	{
		protected PendingTasksBase()
		{
		}
		/// <summary>
		/// Shared by every PendingTasks instance, whatever its result type, to run timeout
		/// callbacks.
		/// </summary>
		protected static readonly WorkScheduler TimeoutScheduler = new WorkScheduler();
	}

}
