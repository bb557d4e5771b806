/*
 * Makes the abstract ActiveObjectBase usable directly by forwarding every member to the base, so
 * timers, Begin/End and queued delegates behave exactly as in the base class. The Push and
 * PushAndBlock overloads that take a Delegate hide the base's virtual versions with the same
 * signature. A call through an ActiveObject reference therefore wraps the delegate in a Functor
 * here and calls the base Functor overload directly.
 */
using System;
using System.Timers;
using System.Threading;

using Lantedor.Diagnostics;

namespace Lantedor.Threading.ActiveObject
{
	public class ActiveObject : ActiveObjectBase
	{  
		/* 
		 * Constructors
		 */
		public ActiveObject()
			: base ()
		{
		}
		/// <summary>
		/// size is passed to the base as the message queue size; the parameterless constructor uses
		/// the base default of 64.
		/// </summary>
		public ActiveObject(int size) :	base(size) 
		{
		}
        

		/*
		 * Timer Delegation Methods
		 */

		public void AddTimer(
			string	                name, 
			ElapsedEventHandler	    function,
			double                  interval)
		{
			AddTimer(name,function,interval,false);
		}

		public void AddTimer(
			string	                name, 
			ElapsedEventHandler	    function,
			double                  interval,
			bool                    periodic)
        {
            base.AddTimer(name,function,interval,periodic);
        }

        public void SetTimer(string name, System.Timers.Timer timer)
        {
            base.SetTimer(name,timer);
        }

        public System.Timers.Timer GetTimer(string name)
        {
            return base.GetTimer(name);
        }

		public void StartTimer(string name)
		{
            base.StartTimer(name);
		}

        public void StopTimer(string name)
        {
            base.StopTimer(name);
        }

        public void Begin(string in_strThreadName)
        {
            base.Begin(in_strThreadName);
        }

        public void End(int in_nTimeout)
        {
            base.End(in_nTimeout);
        }

        public void Push(System.Delegate function) 
        {
            base.Push(new Functor(function));
        }

        public void Push(System.Delegate function, int nTimeout)            
        {
            base.Push(new Functor(function), nTimeout);
        }

        public void Push(System.Delegate function, int nTimeout, params object[] args) 
        {
            base.Push(new Functor(function, args), nTimeout);
        }

        public object PushAndBlock (System.Delegate function) 
        {
            return  base.PushAndBlock(function);
        }

        public object PushAndBlock (System.Delegate function, params object[] args) 
        {
            // Goes through Invoke, which queues a Functor and waits until the worker thread has
            // run it, or runs it at once when called from that worker thread.
            return Invoke(function, args);
        }

    } // eo-class-ActiveObject
}
