using System.Threading;
using System.Runtime.CompilerServices;

namespace Lantedor.Threading
{
	/// <summary>
	/// Handler called when an executed work item threw an exception
	/// </summary>
	public delegate void ExceptionHandler(object sender, ExceptionEventArgs e);

	/// <summary>
	/// Specifies the type of thread object
	/// </summary>
	public enum ExecutionMode
	{
		/// <summary>
		/// Indicates a background thread
		/// </summary>
		BackgroundThread,

		/// <summary>
		/// Indicates a thread from the Common Language Runtime thread pool
		/// </summary>
		ThreadPool
	}

	/// <summary>
	/// Defines a work item for a thread which needs specific handling when unexpectedly
	/// released early
	/// </summary>
	public interface ICriticalThreadWorkItem
	{
		/// <summary>
		/// Work item execute method
		/// </summary>
		void ExecuteWorkItem();

		/// <summary>
		/// Called when a request is made to terminate a thread
		/// </summary>
		/// <param name="threadDisposing">A bool value indicating wether the thread is
		/// the process of being released</param>
		void CancelWorkItem(bool threadDisposing);
	}

	/// <summary>
	/// Defines an invocation of a delegate
	/// </summary>
	public interface IDelegateInvocation
	{
		/// <summary>
		/// Invokes the delegate
		/// </summary>
		void Invoke();
	}

	/// <summary>
	/// Defines an invocation of a function returning a result
	/// </summary>
	internal interface IFunctionInvocation<TResult>
	{
		/// <summary>
		/// Invokes the function and returns its result
		/// </summary>
		TResult Invoke();
	}
}
