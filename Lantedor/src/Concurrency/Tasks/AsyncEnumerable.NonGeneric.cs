/*
 * Walks an async sequence in order, awaiting each item's action before requesting the next, and
 * disposes the enumerator afterwards.
 */
using System;
using System.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
	public static class AsyncEnumerable
	{
		public static async Task ForEachAsync<T>(this IAsyncEnumerable<T> source, Func<T, Task> asyncAction)
		{

			using (var enumerator = source.GetEnumerator())
			{
				while (await enumerator.MoveNextAsync())
				{
					await asyncAction(enumerator.Current);
				}
			}
		}
	}
}
