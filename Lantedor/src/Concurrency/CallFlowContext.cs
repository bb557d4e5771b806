/*
 * Drives a callflow, an enumerator of continuations, one yielded continuation at a time, and
 * reports its final result or exception through an AsyncResult. Continue is the stepping loop: it
 * hands each continuation this context through SetContext, and a continuation that is not met at
 * once is left to call Continue again later. Cancel is reached from Abort or from the async
 * result's timeout. It either finishes the callflow immediately or, while another thread is inside
 * a step, leaves a flag that Continue acts on after the step returns. The context's own lock
 * guards the completion state, and the enumerator's lock guards MoveNext; an optional static
 * registry records stack traces of running callflows for debug output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// The callflow context.
    /// </summary>
    public class CallFlowContext : ICallflowContext
    {
        /// <summary>
        /// Completed by Continue when the callflow ends or fails, or by Cancel when no thread is
        /// stepping the enumerator.
        /// </summary>
        private readonly AsyncResult m_asyncResult;
        private readonly IEnumerator<IContinuation> m_callFlowEnumerator;
        /// <summary>
        /// Set once the callflow finishes, fails or is cancelled, after which Continue returns
        /// without stepping. Cancel sets it even while a step is running, so a deferred
        /// cancellation still reaches the completion block in Continue.
        /// </summary>
        private bool m_isCompleted;
        /// <summary>
        /// Set by Cancel, together with m_cancelException, when another thread is inside MoveNext.
        /// Continue then reports that exception instead of handing the new continuation the
        /// context.
        /// </summary>
        private bool m_mustCancelAfterMoveNext;
        private Exception m_cancelException;
        private static readonly ILogger s_logger = GlobalLogManager.GetClassLogger(typeof(CallFlowContext));

        /// <summary>
        /// Gets the result of the callflow.
        /// </summary>
        public object Result { get; private set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowContext"/> class.
        /// </summary>
        /// <param name="callFlow">The callflow that is associated with this context.</param>
        /// <param name="asyncResult">The async result used to return from the callflow.</param>
        public CallFlowContext(IEnumerator<IContinuation> callFlow, AsyncResult asyncResult)
        {
            if (callFlow == null)
                throw new ArgumentNullException("callFlow");
            if (asyncResult == null)
                throw new ArgumentNullException("asyncResult");

            m_callFlowEnumerator = callFlow;
            m_asyncResult = asyncResult;

            // Only async results created with a timeout raise this. On expiry the callflow is
            // cancelled, and the TimeoutException becomes the exception the async result completes
            // with.
            if (asyncResult.CanTimeout)
            {
                asyncResult.AddTimeoutListener((sender, e) => Cancel(new TimeoutException()));
            }

            // Does nothing unless stack capture has been enabled through the debug methods.
            CaptureConstructorStack(this);
        }

        /// <summary>
        /// Continues the execution of the callflow.
        /// </summary>
        public void Continue()
        {
            // Each pass advances the enumerator once. A continuation that is already met makes the
            // loop run again on this thread instead of waiting for a callback.
            bool moveNext;
            do
            {
                Exception except = null;
                moveNext = false;

                lock (this)
                {
                    // After a cancellation or an earlier completion, a continuation that fires and
                    // calls Continue ends here without touching the enumerator.
                    if (m_isCompleted)
                    {
                        break;
                    }

                    try
                    {
                        bool hasContinuation;
                        ContinuationBase current;

                        // Ensure that only one thread can invoke the callflow enumerator.
                        lock (m_callFlowEnumerator)
                        {
                            // The context lock is released during MoveNext so that Cancel can take
                            // it and see the enumerator lock held. Here the enumerator lock is
                            // taken first, while Cancel only tries it without blocking, so the
                            // opposite lock orders cannot deadlock.
                            Monitor.Exit(this);
                            try
                            {
                                hasContinuation = m_callFlowEnumerator.MoveNext();
                                if (hasContinuation)
                                {
                                    current = (ContinuationBase)m_callFlowEnumerator.Current;
                                    CaptureStack(this, current);
                                }
                                else
                                {
                                    current = null;
                                }
                            }
                            finally
                            {
                                // Re-entered before the enumerator lock is left, so the state
                                // checks below run under the context lock again.
                                Monitor.Enter(this);
                            }
                        }

                        if (hasContinuation)
                        {
                            // A yielded null fails the callflow through the catch below, as does a
                            // non-ContinuationBase item, whose cast above throws.
                            if (current == null)
                            {
                                throw new InvalidOperationException(
                                    "yield return must be invoqued with a non-null instance of ContinuationBase.");
                            }

                            // A CallFlowReturn ends the callflow with its Result and Exception
                            // even when a cancellation is pending.
                            var ret = current as CallFlowReturn;
                            if (ret != null)
                            {
                                // The callflow has returned normally with a return value.
                                Result = ret.Result;
                                except = ret.Exception;
                                m_isCompleted = true;
                            }
                            else if (m_mustCancelAfterMoveNext)
                            {
                                /*
                                 * In this scenario, the callflow has met a continuation condition and
                                 * has resumed its execution just in time to get a request to abort.
                                 */
                                if (current.PreventReentrancy)
                                {
                                    current.SetContext(this);
                                }

                                // The completion block below then uses the cancellation exception,
                                // because Cancel has already set m_isCompleted.
                                except = m_cancelException;
                            }
                            else
                            {
                                // A false return means the continuation is already met, so the
                                // loop steps again. True leaves the next call to Continue to the
                                // continuation.
                                moveNext = !(current.SetContext(this));
                            }
                        }
                        else
                        {
                            // The callflow completed by itself
                            m_isCompleted = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from MoveNext, the cast or SetContext fails the callflow
                        // with that exception.
                        except = ex;
                        m_isCompleted = true;
                    }

                    if (m_isCompleted)
                    {
                        ReleaseStack(this);

                        // The enumerator is disposed whenever the callflow completes.
                        try
                        {
                            // A failure in Dispose is reported separately and does not replace the
                            // callflow's own exception.
                            m_callFlowEnumerator.Dispose();
                        }
                        catch (Exception ex)
                        {
                            UnhandledException.OnUnhandledException(ex);
                        }
                        
                        // For a callflow that simply runs off its end, except is null and Result
                        // stays null.
                        m_asyncResult.Complete(except);
                    }
                }
            }
            while (moveNext); // do not recursivly call Continue, the stack would be ripped...
        }

        /// <summary>
        /// Aborts the callflow.
        /// </summary>
        public void Abort()
        {
            try
            {
                // Throwing and catching gives the exception a stack trace from the Abort call
                // before it is passed to Cancel.
                throw new CallFlowAbortException();
            }
            catch (CallFlowAbortException ex)
            {
                Cancel(ex);
            }
        }

        /// <summary>
        /// Cancels the callflow.
        /// </summary>
        /// <param name="ex">The cancellation exception.</param>
        private void Cancel(Exception ex)
        {
            lock (this)
            {
                // Make sure the callflow is not completed.
                if (m_isCompleted)
                {
                    // The callflow is already completed, no need to cancel.
                    return;
                }
                // Set before the enumerator check so that any running or later Continue treats the
                // callflow as finished.
                m_isCompleted = true;

                // Try to acquire the callflow enumerator. If we cannot, the callflow is currently executing.
                // In this case, the cancellation is applied when it calls back to the Continue method.
                if (!Monitor.IsEntered(m_callFlowEnumerator) && Monitor.TryEnter(m_callFlowEnumerator))
                {
                    try
                    {
                        ReleaseStack(this);
                        try
                        {
                            m_callFlowEnumerator.Dispose();
                        }
                        catch (Exception disposeException)
                        {
                            UnhandledException.OnUnhandledException(disposeException);
                        }
                        // Completion is queued to the thread pool, so it does not run on the
                        // cancelling thread while both locks are held.
                        ThreadPool.QueueUserWorkItem(o => { m_asyncResult.Complete(ex); });
                    }
                    finally
                    {
                        Monitor.Exit(m_callFlowEnumerator);
                    }
                }
                else
                {
                    // The running Continue picks these up after MoveNext returns.
                    m_mustCancelAfterMoveNext = true;
                    m_cancelException = ex;
                }
            }
        }

        #region Stack Capture + Debug Methods

        internal static bool CaptureStackEnabled { get; private set; }
        /// <summary>
        /// Shared by every context and guarded by locking the dictionary itself. Entries exist only
        /// while capture is enabled and are removed when their callflow completes or is cancelled.
        /// </summary>
        private static Dictionary<CallFlowContext, StackInfo> m_stacks = new Dictionary<CallFlowContext, StackInfo>();
        private static bool s_showConstructorStack = true;
        private static bool s_showStack = true;

        private class StackInfo
        {
            public IEnumerator<IContinuation> Callflow { get; set; }
            /// <summary>
            /// Counts the continuations seen while capture was enabled, so it reads 1 after the
            /// first captured yield.
            /// </summary>
            public int Position { get; set; }
            public string ConstructorCallstack { get; set; }
            public string Callstack { get; set; }
        }

        [DebugMethod]
        static string CallflowEnableCaptureStack()
        {
            CaptureStackEnabled = true;
            return "Capture stack enabled";
        }

        /// <summary>
        /// Clearing drops the entries of running callflows. If capture is enabled again, their next
        /// yield creates a fresh entry with no constructor stack.
        /// </summary>
        [DebugMethod]
        static string CallflowDisableCaptureStack()
        {
            CaptureStackEnabled = false;
            lock (m_stacks)
            {
                m_stacks.Clear();
            }
            return "Capture stack disabled";
        }

        [DebugMethod]
        static string CallflowToggleDisplayConstructorStack()
        {
            s_showConstructorStack = !s_showConstructorStack;
            return "Display constructor stack = " + s_showConstructorStack;
        }

        [DebugMethod]
        static string CallflowToggleDisplayStack()
        {
            s_showStack = !s_showStack;
            return "Display stack = " + s_showStack;
        }

        [DebugMethod]
        static string CallflowPrintCallStacks()
        {
            return CallflowFilteredPrintCallStacks(null);
        }

        [DebugMethod]
        static string CallflowFilteredPrintCallStacks(string filter)
        {
            if (filter != null)
            {
                filter = filter.ToUpper();
            }

            List<StackInfo> stackInfos;

            lock (m_stacks)
            {
                // Copied under the lock so that formatting runs without holding it.
                stackInfos = m_stacks.Values.ToList();
            }

            var sb = new StringBuilder();
  
            sb.AppendLine("=============================================================");
            sb.AppendLine("Process: {0}", GetProcessName());
            sb.AppendLine("AppDomain: {0}", AppDomain.CurrentDomain.FriendlyName);
            sb.AppendLine("Callflow count: {0}", stackInfos.Count);
            sb.AppendLine();

            foreach (var stackInfo in stackInfos)
            {
                PrintCallstack(sb, stackInfo, filter);
            }

            return sb.ToString();
        }



        private static void PrintCallstack(StringBuilder sb, StackInfo stackInfo, string filter)
        {
            var callflowTypeName = stackInfo.Callflow.GetType().FullName;

            // A filter matches case-insensitively against any part of the enumerator's full type
            // name. A filtered listing shows both stacks whatever the display toggles say.
            var applyingFilter = !string.IsNullOrEmpty(filter);
            if (applyingFilter && !callflowTypeName.ToUpper().Contains(filter))
            {
                return;
            }

            sb.AppendLine("-------------------------------------------------------------");
            sb.AppendLine("Callflow: {0}", callflowTypeName);
            sb.AppendLine("Position: {0}", stackInfo.Position);

            if (s_showConstructorStack || applyingFilter)
            {
                sb.AppendLine("Constructor Callstack:");
                sb.AppendLine(stackInfo.ConstructorCallstack ?? "   Callstack unavailable");
                // The blank separator is written only when the last stack follows.
                if (s_showStack || applyingFilter)
                {
                    sb.AppendLine();
                }
            }

            if (s_showStack || applyingFilter)
            {
                sb.AppendLine("Last Callstack:");
                sb.AppendLine(stackInfo.Callstack ?? "   Callstack unavailable");
            }

            sb.AppendLine();
        }

        private static void CaptureConstructorStack(CallFlowContext context)
        {
            if (!CaptureStackEnabled)
            {
                return;
            }
            lock (m_stacks)
            {
                // Skipping two frames drops this method and the constructor, so the trace starts
                // at the code that created the context.
                var trace = new StackTrace(2, true).ToString();
                m_stacks[context] = new StackInfo()
                {
                    Callflow = context.m_callFlowEnumerator,
                    ConstructorCallstack = trace
                };
            }
        }

        private static void CaptureStack(CallFlowContext context, ContinuationBase c)
        {
            if (!CaptureStackEnabled)
            {
                return;
            }

            if (c == null)
            {
                return;
            }

            lock (m_stacks)
            {
                StackInfo stackInfo;
                // An entry is missing when capture was enabled after the context was built, so its
                // constructor stack prints as unavailable.
                if (!m_stacks.TryGetValue(context, out stackInfo))
                {
                    stackInfo = new StackInfo()
                    {
                        Callflow = context.m_callFlowEnumerator,
                        Callstack = c.ConstructorCallstack
                    };
                    m_stacks.Add(context, stackInfo);
                }
                stackInfo.Callstack = c.ConstructorCallstack;
                stackInfo.Position++;
            }
        }

        private static void ReleaseStack(CallFlowContext context)
        {
            if (!CaptureStackEnabled)
            {
                return;
            }
            lock (m_stacks)
            {
                m_stacks.Remove(context);
            }
        }

        private static string GetProcessName()
        {
            try
            {
                // Any failure while reading the process name falls back to the placeholder, so the
                // debug output is still produced.
                return Process.GetCurrentProcess().ProcessName;
            }
            catch
            {
            }
            return "Not available";
        }

        #endregion
    }
}
