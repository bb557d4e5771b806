/*
 * Declares a pushable async sequence and an enumerator that owns a private AsyncQueue buffer,
 * created per enumerator instance, and exposes the latest item through Current.
 */
using System.Threading.Tasks;

namespace Lantedor.Concurrency.Tasks
{
	public class AsyncEnumerable<T> : IAsyncEnumerable<T>
	{
		public void PushItem(T value)
		{
		}

		public IAsyncEnumerator<T> GetEnumerator()
		{
			return null;
		}
	}

	public class AsyncEnumerator<T> : IAsyncEnumerator<T>
	{
		private AsyncQueue<T> m_buffer;

		public AsyncEnumerator()
		{
			m_buffer = new AsyncQueue<T>();
		}

		public T Current { get; private set; }


		public Task<bool> MoveNextAsync()
		{
			return null;
		}

		public void OnNext(T value)
		{
		}

		public void Dispose()
		{
		}
	}
}
