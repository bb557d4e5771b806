/*
 * Runs queued actions on a 1000-slot wheel indexed by the current millisecond within the second (0
 * to 999). Callers put an action in one slot with AddTask, or spread a batch over the least loaded
 * slots of a range with AddTasks. The static constructor starts OnWakeUp, which runs every slot
 * from the last handled one up to the current millisecond and then schedules itself again on the
 * multimedia timer. Touch has an empty body, so calling it only forces that startup to happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Concurrency.Tools;

namespace Lantedor.UnitSimulator.Entity
{
	static class GlobalSender
	{
		private static readonly List<Action>[] s_actionList = new List<Action>[1000];
		private static int s_nextTask;

		static GlobalSender()
		{
			for (int i = 0; i < s_actionList.Length; i++)
			{
				s_actionList[i] = new List<Action>();
			}

			OnWakeUp(DateTime.MinValue);
		}

		public static void Touch()
		{
		}

		/// <summary>
		/// Action i goes to the i-th earliest chosen slot. Example: start 0, stop 4, two actions,
		/// slot counts [3,5,0,1]: (0,3),(1,5) become (2,0) then (3,1).
		/// </summary>
		public static void AddTasks(int start, int stop, List<Action> actions)
		{
			try
			{
				int numberActions = actions.Count;
				var tickCount = new List<Tuple<int, int>>(numberActions);
				int i;
				for (i = 0; i < numberActions; i++)
				{
					if (tickCount.Count < numberActions)
					{
						int timeIndex = (start + i) % 1000;
						tickCount.Add(new Tuple<int, int>(start + i, s_actionList[timeIndex].Count));
					}
				}

				int buckets = stop - start;
				for (; i < buckets; i++)
				{
					int timeIndex = (start + i) % 1000;
					for (int bestCandidate = 0; bestCandidate < numberActions; bestCandidate++)
					{
						if (tickCount[bestCandidate].Item2 > s_actionList[timeIndex].Count)
						{
							tickCount[bestCandidate] = new Tuple<int, int>(start + i, s_actionList[timeIndex].Count);
							break;
						}
					}
				}

				tickCount.Sort((x, y) => x.Item1 - y.Item1);

				for (i = 0; i < numberActions; i++)
				{
					AddTask(tickCount[i].Item1 % 1000, actions[i]);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// ms must be 0 to 999.
		/// </summary>
		public static void AddTask(int ms, Action task)
		{
			var actionList = s_actionList[ms];
			// Concurrent access
			lock (actionList)
			{
				actionList.Add(task);
			}
		}

		private static void OnWakeUp(DateTime dummy)
		{
			int ms;
			do
			{
				ms = Ms;
				// The second has wrapped, so this pass runs through slot 999 and the next pass
				// starts at 0.
				if (ms - s_nextTask < 0)
				{
					ms = 999;
				}
				for (int i = s_nextTask; i <= ms; i++)
				{
					DoTask(i);
				}
				s_nextTask = (ms + 1) % 1000;
			} while (Ms % 1000 != ms); // Timing could vary too much, catch up.

			MultimediaTimerService.Instance.EnqueueTimer(246267631, 1, OnWakeUp);
		}

		private static int Ms
		{
			get { return DateTime.UtcNow.Millisecond; }
		}

		private static void DoTask(int i)
		{
			var actionList = s_actionList[i];
			List<Action> actions;
			// Concurrent access
			lock (actionList)
			{
				// Actions run after the lock is released, so any they add to this slot wait for
				// the next pass.
				actions = actionList.ToList();
				actionList.Clear();
			}
			foreach (var action in actions)
			{
				action();
			}
		}
	}
}
