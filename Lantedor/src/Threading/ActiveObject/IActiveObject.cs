using System;
using System.Threading;
using System.Timers;

namespace Lantedor.Threading.ActiveObject
{
	/// <summary>
	/// ActiveObject's main interface
	/// </summary>
	public interface IActiveObject
	{
		/// <summary>
		/// Begin the Active Object's thread.
		/// </summary>
		void Begin(string strName);

		/// <summary>
		/// End the Active Object's thread, drain the queue for nTimeout
		/// ms until destroying the threads contents
		/// </summary>
		void End(int nTimeout);

		/// <summary>
		/// Add a new Timer which delegates to an internal thread.
		/// If this Active Object is not started, the timer events
		/// will be delegated to the timer's thread.
		/// </summary>
		void  AddTimer(string strName, ElapsedEventHandler function, double nInterval);
		void  AddTimer(string strName, ElapsedEventHandler function, double nInterval, bool bPeriodic);

		void  SetTimer(string strName, System.Timers.Timer timer);

		//@IMPORTANT: This will delegate in this order.
		//@IMPORTANT: When you call PushAndBlock, it jumps the queue and delegates immediately
		//@IMPORTANT: This can spell trouble .. be careful!!!

		/// <summary>
		/// Asynchronous push of a delegate to the the service queue
		/// </summary>
		void Push(Delegate function, int nTimeout);
		void Push(Delegate function, int nTimeout, params object [] args);

		/// <summary>
		/// Synchronously delegate a call to the views thread
		/// </summary>
		object PushAndBlock(Delegate function);
		object PushAndBlock(Delegate function, params Object[] args);
	}
}
