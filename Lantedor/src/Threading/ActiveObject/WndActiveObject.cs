/*
 * Runs a dedicated worker thread with its own Win32 message loop and a hidden window, so that
 * other threads can hand it delegates to execute. Callers wrap a delegate in a Functor, add it to
 * the shared MsgQueue and post WM_FUNCTOR to the window. The loop takes one functor for each such
 * message and invokes it on the worker thread. Begin must run before anything is pushed, because
 * it starts the thread and blocks until the window handle exists. Synchronous calls are queued the
 * same way and then wait on the functor's wait handle for its return value.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using Lantedor.Interop.PInvoke;

namespace Lantedor.Threading.ActiveObject
{
    /// <summary>
    /// Windows-specific ActiveObject
    /// </summary>
    public class WndActiveObject : IActiveObject, ISynchronizeInvoke
    {
        public delegate void EventWndProc(Message m);

        /// <summary>
        /// Window built from default CreateParams; it exists to own a handle whose messages are
        /// read by the worker thread's loop.
        /// </summary>
        protected class InternalWindow : NativeWindow
        {
            public event EventWndProc EventWndProc;

            private CreateParams cp = new CreateParams();

            public InternalWindow() { }

            public void Create()
            {
                CreateHandle(cp);
            }

            /// <summary>
            /// Receives the messages the loop dispatches and raises EventWndProc before default
            /// processing. WM_FUNCTOR never reaches it, because the loop handles that message
            /// without dispatching it.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                EventWndProc?.Invoke(m);

                base.WndProc(ref m);
            }
        }

        protected InternalWindow _wndInternal = new InternalWindow();
        protected bool _bContinue;
        protected Thread _threadMain;
        protected MsgQueue _queueMessage;

        protected ManualResetEvent _objBeginEvent = new ManualResetEvent(false);
        protected ManualResetEvent _objEndEvent = new ManualResetEvent(false);

        [XmlIgnore]
        public Thread ActiveThread { get { return _threadMain; } }

        [XmlIgnore]
        public IntPtr WindowHandle { get { return _wndInternal.Handle; } }

        /// <summary>
        /// Raised on the worker thread for every dispatched message, relayed from the internal
        /// window.
        /// </summary>
        public event EventWndProc WndProc;

        protected const int WM_FUNCTOR = 1034;

        public WndActiveObject() : base()
        {
            _queueMessage = new MsgQueue(512);   // arbitrary choice
            _threadMain = new Thread(new ThreadStart(Run));
            _wndInternal.EventWndProc += new EventWndProc(OnInternalWindow_WndProc);
        }

        public void Begin()
        {
            Begin("");
        }

        public void Begin(string in_strThreadName)
        {
            // For example, Begin("Net") names the thread "ActiveObject(Net)" and Begin() gives
            // "ActiveObject()".
            _threadMain.Name = "ActiveObject(" + in_strThreadName + ")";
            _threadMain.Start();
            // Blocks until Run has created the window handle, so later posts to that handle reach
            // the worker thread.
            _objBeginEvent.WaitOne();
        }

        public void End()
        {
            End(0);
        }

        public void End(int nTimeout)
        {
            WindowsAPI.PostMessage(_wndInternal.Handle, WindowsDefines.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            // Waits at most nTimeout milliseconds for the end event; End() passes 0, so it only
            // checks the event and returns.
            _objEndEvent.WaitOne(nTimeout, true);
            _bContinue = false;
        }

        protected virtual void Run()
        {
            if (_wndInternal.Handle == IntPtr.Zero)
            {
                // The handle is created on the worker thread so that the window belongs to it and
                // messages posted to the handle come out of this thread's GetMessage.
                _wndInternal.Create();
            }
            _objBeginEvent.Set();

            _bContinue = true;
            MSG m = new MSG();
            int res;
            // A zero window filter returns messages for every window of this thread; a result of 0
            // (WM_QUIT) or -1 (error) ends the loop.
            while (_bContinue && (res = WindowsAPI.GetMessage(ref m, 0, 0, 0)) != 0)
            {
                try
                {
                    if (res == -1)
                    {
                        _bContinue = false;
                    }
                    else
                    {
                        if (m.message == WM_FUNCTOR)
                        {
                            // An exception from the queued call is caught so the loop goes on to
                            // later messages.
                            try
                            {
                                // Each posted WM_FUNCTOR matches one enqueued functor, so each
                                // message takes one functor; a null result or a functor with no
                                // function is skipped.
                                Functor func = (Functor) _queueMessage.Dequeue(100);

                                if (func != null && func.Function != null)
                                {
                                    func.Invoke();
                                }
                            }
                            catch (Exception) { }
                        }
                        else if (m.message == WindowsDefines.WM_QUIT)
                        {
                            _objEndEvent.Set();
                            _bContinue = false;
                        }
                        else
                        {
                            // All other messages are translated and dispatched, which reaches
                            // InternalWindow.WndProc and then the WndProc event.
                            WindowsAPI.TranslateMessage(ref m);
                            WindowsAPI.DispatchMessage(ref m);
                        }
                    }
                }
                catch (Exception) { }
            }
            _objEndEvent.Set();
        }

        private void OnInternalWindow_WndProc(Message m)
        {
            WndProc?.Invoke(m);
        }

        #region ISynchronizeInvoke Members

        /// <summary>
        /// Gets a value indicating whether the caller must call Invoke
        /// </summary>
        public bool InvokeRequired
        {
            get
            {
                // Compares the hash codes of the calling thread and the worker thread.
                return !(Thread.CurrentThread.GetHashCode() == _threadMain.GetHashCode());
            }
        }

        /// <summary>
        /// Invokes a delegate synchronously
        /// </summary>
        /// <param name="function">Delegate pointing to method to invoke</param>
        public object Invoke(System.Delegate function, object[] args)
        {
            if (!InvokeRequired)
            {
                return function.DynamicInvoke(args);
            }
            IAsyncResult result = this.BeginInvoke(function, args);
            return this.EndInvoke(result);
        }

        /// <summary>
        /// Invokes the specified method asynchronously
        /// </summary>
        public IAsyncResult BeginInvoke(System.Delegate function)
        {
            Functor func = new Functor(function);
            Push(func);
            return func;
        }

        /// <summary>
        /// Invokes the specified method asynchronously
        /// </summary>
        public IAsyncResult BeginInvoke(System.Delegate function, object[] args)
        {
            Functor func = new Functor(function, args);
            Push(func);
            return func;
        }

        /// <summary>
        /// Waits for the result of a specified function
        /// </summary>
        public object EndInvoke(IAsyncResult result)
        {
            // Blocks until the functor's wait handle is signalled. The result must be a Functor
            // returned by this object's BeginInvoke, or the cast below throws. An exception the
            // delegate threw is thrown here to the caller.
            result.AsyncWaitHandle.WaitOne();
            Functor func = (Functor) result;
            if (func.Exception != null)
                throw func.Exception;
            return func.ReturnValue;
        }

        public object EndInvoke(IAsyncResult result, out object[] args)
        {
            result.AsyncWaitHandle.WaitOne();
            Functor func = (Functor)result;
            args = func.Arguments;
            if (func.Exception != null)
                throw func.Exception;
            return func.ReturnValue;
        }

        public void AddTimer(string name, System.Timers.ElapsedEventHandler function, double interval)
        {
        }

        public void AddTimer(string name, System.Timers.ElapsedEventHandler function, double interval, bool periodic)
        {
        }

        public void SetTimer(string name, System.Timers.Timer timer)
        {
        }

        #endregion

        private void Push(Functor func)
        {
            try
            {
                _queueMessage.Enqueue(func);
                // The functor is queued before the message is posted, so the loop finds it when it
                // handles WM_FUNCTOR.
                WindowsAPI.PostMessage(_wndInternal.Handle, WM_FUNCTOR, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception) { }
        }

        public void Push(System.Delegate function, int nTimeout)
        {
            this.Push(new Functor(function));
        }

        public void Push(System.Delegate function, int nTimeout, params object[] args)
        {
            this.Push(function, args);
        }

        public void Push(System.Delegate function, params object[] args)
        {
            this.Push(new Functor(function, args));
        }

        public object PushAndBlock(System.Delegate function)
        {
            return Invoke(function, null);
        }

        public object PushAndBlock(System.Delegate function, params object[] args)
        {
            return Invoke(function, args);
        }
    }
}
