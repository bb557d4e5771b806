/*
 * Runs delegates one at a time on a single worker thread. Callers wrap a delegate and its
 * arguments in a Functor and enqueue it on a MsgQueue, and the thread started by Begin loops in
 * Run, dequeuing and invoking each Functor. Functor also serves as the IAsyncResult for
 * ISynchronizeInvoke, so Invoke and PushAndBlock wait on its event until the worker has run the
 * delegate, then read its return value. Named System.Timers.Timer objects get this object as their
 * SynchronizingObject, so their Elapsed handlers are routed through BeginInvoke onto the same
 * queue and thread. End queues EndImpl and waits for it up to its timeout; EndImpl runs on the
 * worker, clears the running flag and stops the timers, which ends the loop.
 */
using System;
using System.Timers;
using System.Threading;
using System.Collections;
using System.ComponentModel;

using Lantedor.Diagnostics;

namespace Lantedor.Threading.ActiveObject
{
	/// <summary>
	/// The base class for an active object implementation
	/// </summary>
	public abstract class ActiveObjectBase : IActiveObject, ISynchronizeInvoke, IDisposable
	{
		private
            object syncRoot = null;



		private	const int	DEFAULT_SIZE = 64;

		protected MsgQueue	_queue;
		protected Thread	_thread; 
		/// <summary>
		/// Set true by Begin and set false only by EndImpl on the worker thread; both Run's loop
		/// and Running read it.
		/// </summary>
		protected bool		_continue;
        /// <summary>
        /// Maps each timer name to its System.Timers.Timer; names stay unique because SetTimer
        /// rejects a name that is already present.
        /// </summary>
        Hashtable           _hashTimers;        

		/// <summary>
		/// Created once in Init and pointing at Run; Begin builds each new Thread from it.
		/// </summary>
		protected ThreadStart	_threadStartDelegate; 

		private OnBeginDelegate			onBegin;
		private OnEndDelegate			onEnd;
		private OnErrorDelegate			onError;
		private OnPushFunctorDelegate	onPush;
		private OnRunFunctorDelegate	onRun;

        #region delegate defs
        protected delegate void OnPushFunctorDelegate (Functor func);
		protected delegate void OnBeginDelegate ();
		protected delegate void OnEndDelegate ();
		protected delegate void OnRunFunctorDelegate (Functor func);
		protected delegate void OnErrorDelegate (Exception e);
		protected delegate void EndImplDelegate ();

        #endregion // delegate defs
        #region Constructors
		public ActiveObjectBase()
		{
			Init (DEFAULT_SIZE);
		} 


		public ActiveObjectBase(int size) 
		{
			Init (size);
		} 
        #endregion // contructors

        #region Properties
		/// <summary>
		/// The size of the message queue for the object.
		/// </summary>
		protected int Size
					{
			get { return _queue.Size; }
		}

		/// <summary>
		/// An optional delegate that is called before the thread runs and pops functors off the queue.
		/// </summary>
		protected OnBeginDelegate OnBegin
					{
			get { return onBegin; }
			set { onBegin = value; }
		}

		/// <summary>
		/// An optional delegate that is called after the last functor is popped off the queue and before the thread ends.
		/// </summary>
		protected OnEndDelegate OnEnd
					{
			get { return onEnd; }
			set { onEnd = value; }
		}

		/// <summary>
		/// An optional delegate that is called if the functor or any of its methods throws an error.
		/// </summary>
		protected OnErrorDelegate OnError
					{
			get { return onError; }
			set { onError = value; }
		}

		/// <summary>
		/// An optional delegate that is called when a new functor is pushed on the queue.
		/// </summary>
		protected OnPushFunctorDelegate OnPushFunctor
					{
			get { return onPush; }
			set { onPush = value; }
		}

		/// <summary>
		/// An optional delegate that is called before a functor is run by the thread.
		/// </summary>
		protected OnRunFunctorDelegate OnRunFunctor
					{
			get { return onRun; }
			set { onRun = value; }
		}

        /// <summary>
        /// True when the caller is not the worker thread, decided by comparing the two threads'
        /// hash codes. _thread is only assigned by Begin, so Begin must have run first.
        /// </summary>
        public bool InvokeRequired
        {
            get
            {
                if (Thread.CurrentThread.GetHashCode() == _thread.GetHashCode())
                                            return false;
                else
                                            return true;
            }
        }
        #endregion // Properties
        #region Methods 

        /*
		 * ISynchronizeInvoke methods
		 */ 
        public object Invoke (Delegate function, object[] args)
        {
            // Blocks until the worker has run the functor; on the worker thread itself, including
            // from a timer handler, the delegate runs at once instead.
            if (_thread != null && !InvokeRequired)
                return function.DynamicInvoke (args);
            IAsyncResult r = BeginInvoke (function, args);
            return EndInvoke (r);
        }

        public IAsyncResult BeginInvoke (Delegate function, object[] args)
        {
            Functor f = new Functor (function, args);
			Push (f);
            // The Functor is returned as the IAsyncResult, and EndInvoke depends on that when it
            // casts the result back.
            return f;
        }

        public object EndInvoke (IAsyncResult result)
        {
			// The event is set in Functor.Invoke's finally block, so this returns even when the
			// delegate threw. In that case the exception, which Run's catch also hands to OnError,
			// is thrown here to the caller, wrapped by DynamicInvoke as on the worker thread itself.
			result.AsyncWaitHandle.WaitOne ();
			Functor f = (Functor) result;
			if (f.Exception != null)
				throw f.Exception;
			return f.ReturnValue;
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
            System.Timers.Timer timer = null;

            // The interval is in milliseconds; with periodic false, AutoReset is off and the timer
            // fires once per Start.
            timer = new System.Timers.Timer(interval);
            timer.Elapsed +=new ElapsedEventHandler(function);
            timer.AutoReset = periodic;

            SetTimer(name,timer);

        }

        public void SetTimer(string name, System.Timers.Timer timer)
        {
            // make sure we are sync'ed to this obj
            timer.SynchronizingObject = this;

            // Hashtable's indexer returns null for a missing key, so this check detects a
            // duplicate name; by this point SynchronizingObject has already been set on the
            // rejected timer.
            if (_hashTimers[name] != null)
                throw new Exception("ActiveObject.SetTimer: The timer already exists");

            _hashTimers[name] = timer;
            

            // Timers added before Begin are not started here; Begin starts every stored timer.
            if (this.Running)
            {
                timer.Start();
            }

        } // SetTimer

        public System.Timers.Timer GetTimer(string name)
        {
            return (System.Timers.Timer)(_hashTimers[name]);
        }

		public void StartTimer(string name)
		{
            System.Timers.Timer timer = GetTimer(name);
            if (timer == null)
                throw new Exception("ActiveObject.SetTimer: The timer specified does not exist");

            timer.Start();
		}

        public void StopTimer(string name)
        {
            System.Timers.Timer timer = GetTimer(name);
            if (timer == null)
                throw new Exception("ActiveObject.SetTimer: The timer specified does not exist");

            timer.Stop();
        }

        public virtual void Begin(string in_strThreadName)
        {
            Output("ActiveObject.Begin: " + in_strThreadName);

			// A second Begin while running does nothing. A new Thread is built each time because a
			// finished Thread cannot be started again, which lets End followed by Begin restart
			// the object.
			if (!Running) 	
            {
              // reset our handle so that we can reuse our thread object 
                _thread = new Thread(_threadStartDelegate);

                _thread.Name = in_strThreadName;
				// Set before Start so that Run's loop sees the running state on its first check.
				_continue = true;
				// After the thread starts, every stored timer is started, including one-shot
				// timers that already fired and timers that EndImpl stopped.
				_thread.Start ();

                // start our timers
                foreach (System.Timers.Timer timer in _hashTimers.Values)
                    timer.Start();
            }

        }

        public virtual void End(int in_nTimeout)
        {
            Output("ActiveObject.End");

            if (Running) 
            {
				// EndImpl runs on the worker like any other item, and the caller waits up to the
				// timeout for it to run. Run then runs the functors still queued behind it and leaves its
				// loop once the queue is empty. Calling End from the worker thread waits for the timeout.
				BeginInvoke(new EndImplDelegate(EndImpl), null).AsyncWaitHandle.WaitOne(in_nTimeout, false);
            }

        } // End

        
        public virtual void Push(Functor function)
        {
            Output("ActiveObject.Push");
			_queue.Enqueue (function);
		}

        public virtual 
			void Push (Functor function, int nTimeout) {
            	Output ("ActiveObject.Push");

				_queue.Enqueue (function, nTimeout);
            }

        public virtual void Push(Delegate function) 
        {
            Output("ActiveObject.Push");
			Push (new Functor(function));
        }

        public virtual 
            void Push(Delegate function, int nTimeout)            
        {
            Output("ActiveObject.Push");
            Push(new Functor(function), nTimeout);
        }

        public virtual void Push(Delegate function, params object[] args) 
        {
            Output("ActiveObject.Push");
			Push (new Functor(function, args));
        }

        public virtual 
            void Push(Delegate function, int nTimeout, params object[] args) 
        {
            Output("ActiveObject.Push");

            Push(new Functor(function, args), nTimeout);
        }

        public virtual object PushAndBlock (Delegate function) 
        {
            // The null becomes the args array itself, so the Functor keeps no arguments and the
            // delegate is invoked with none.
            return  PushAndBlock(function, null);
        }

        public virtual object PushAndBlock (Delegate function, params object[] args) 
        {
			return Invoke (function, args);
        }

        #endregion // Methods

        #region Protected methods
        protected bool Running {
			get { return (_continue); }
		}


		protected virtual 
            void Run ()	
        {
			Output ("ActiveObject.Run");
            // OnBegin, OnRunFunctor, OnError and OnEnd all run on the worker thread.
            if (OnBegin != null)
                OnBegin();


            while (Running || _queue?.Size > 0) 
            {
                try
                {
                    // A null result is skipped, and the loop checks Running again.
                    Functor f = (Functor) _queue.Dequeue();
    				if (f != null) 
                    {
						Output ("ActiveObject.Run: invoking " + f.ToString ());
   
                        if (OnRunFunctor != null) 
							OnRunFunctor(f);
						
                        f.Invoke();
                    }


                }
                catch(Exception ex)
				{
					// Any exception from dequeuing, from the OnRunFunctor hook or from the
					// delegate is caught here, so one failing item does not stop the thread.
					// Exceptions thrown by the delegate arrive wrapped in a
					// TargetInvocationException by DynamicInvoke.
					Output("ActiveObject.Run - Exception: " + ex.Message);
					if (OnError != null)
                        OnError(ex);
				}


            } // eo-while
            
            // Reached only after EndImpl has cleared _continue and the queue is empty; OnEnd then
            // runs once before the thread exits.
            if (OnEnd != null)
                OnEnd();

        } // Run


        protected void EndImpl ()	{
			Output ("ActiveObject.EndImpl");
            Clean();
        }
        #endregion

        #region private methods
        private void Init(int nQueueSizes) {
            // create the synchronization object
            syncRoot =  new object ();

			_queue = new MsgQueue(nQueueSizes);
			_threadStartDelegate = new ThreadStart (this.Run);

			_hashTimers = new Hashtable ();
        }

        /// <summary>
        /// Stops every timer by name through StopTimer; the names come from the table's own keys,
        /// so none can be missing.
        /// </summary>
        private void Clean()
        {
            // turn the queue off
            _continue = false;

            // stop any timers
            foreach (string name in _hashTimers.Keys)
                StopTimer(name);
        }


        private static void Output(string message) { 
        }

        private static void Output(string format, params object[] args) { 
		}

        #endregion 
        #region IDisposable methods 

        /// <summary>
        /// Stops and disposes the timers, then clears and drops the timer table and the queue. It
        /// does not clear _continue or stop the thread, so End is the call that stops the work and
        /// should come first.
        /// </summary>
        public void Dispose ()
        {
            if (_hashTimers != null) {
                foreach (System.Timers.Timer timer in _hashTimers.Values) {
                    timer.Stop ();
                    timer.Dispose ();
                }
                _hashTimers.Clear ();
                _hashTimers = null;
            }

            if (_queue != null) {
                _queue.Clear ();
                _queue = null;
            }

            _thread = null;


			_threadStartDelegate = null;
        }
        #endregion // IDisposable
    } // eo-class-ActiveObjectBase

    #region public classes     

    public class Functor : IAsyncResult {
        /// <summary>
        /// The ManualResetEvent starts unsignaled and is set once by Invoke; it is never reset, so
        /// any later wait returns at once.
        /// </summary>
        public Functor () {
			_oFunction = null;
			_aoArgs = null;
			_mutex = new ManualResetEvent (false);
        }

        public Functor (Delegate function)	: this() {
			_oFunction = function;
        }

        /// <summary>
        /// Copies the elements into a new array, so later changes to the caller's array do not
        /// reach the call; a null args leaves Arguments null.
        /// </summary>
        public Functor (Delegate function, params object[] args) : this(function) {
            if (args != null) 
            {                
                _aoArgs = new object[args.Length];
                for(int i=0; i < args.Length; i++)
                    _aoArgs[i] = args[i];
            } 
        }
		public Delegate Function {
			get { return  _oFunction;}
			set { _oFunction = value;}
		}

		public Object[] Arguments {
			get { return _aoArgs;}
			set { _aoArgs = value;}
		}
        

		public object ReturnValue {
			get { return _oReturnValue;}
		}

		public Exception Exception {
			get { return _oException;}
		}
		
		protected bool isCompleted
        {
            get
            {
                lock (this)
                {
                    return _isCompleted;
                }
            }
            set
            {
                lock (this)
                {
                    _isCompleted = value;
                }
            }
        }

		public Object AsyncState
		{
			get {return null;}
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return _mutex;}

		}
		public bool CompletedSynchronously
		{
			get { return false;}
		}

		public bool IsCompleted
		{
			get { return isCompleted;}
		}

		public override string ToString() {
			return _oFunction.Method.Name;
		}

        /// <summary>
        /// Runs the delegate with the stored arguments and keeps its result, or the exception it
        /// threw, which EndInvoke hands to the waiting caller and which still leaves this method. The
        /// finally block marks completion and sets the event whether the call returned, threw or had no delegate.
        /// </summary>
        public void Invoke () {
			try {
				if (_oFunction != null) {
					_oReturnValue = _oFunction.DynamicInvoke(_aoArgs);
				} 
			}
			catch (Exception e) {
				_oException = e;
				throw;
			}
			finally {
				isCompleted = true;
				_mutex.Set ();
			}
        }	

        private Delegate  _oFunction;				
        private object[]  _aoArgs; 				
        private object    _oReturnValue;		
        private Exception _oException;
		private bool      _isCompleted;
        private ManualResetEvent _mutex;					

    }


	/// <summary>
	/// Carries a fixed message for a queue wait that timed out.
	/// </summary>
	public class MsgQueueTimeoutException : System.Exception {
		public MsgQueueTimeoutException () 
			: base ("Queue method timed out on wait.")
		{
		}
	}
    #endregion public classes
}    
