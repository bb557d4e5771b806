/*
 * A host update controller that runs each update or rollback on the thread pool and is idle
 * between them; its upgrader's end and resumption are raised as UpdateCompleted and UpdateResumed.
 */
using System;
using System.Threading;
using Lantedor.Updater.Handlers.Deployer;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Updaters
{
    internal abstract class BackgroundUpdateController : HostUpdateController
    {
        private readonly ManualResetEvent m_idleEvent = new ManualResetEvent(true);

        public override UpdateResult EndRollback(IAsyncResult asyncResult)
        {
            return EndUpdate(asyncResult);
        }

        public override UpdateResult EndUpdate(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
            return ((UpdateControllerAsyncResult)asyncResult).Result;
        }

        public override bool WaitForUpdateCompletion(TimeSpan timeSpan)
        {
            return m_idleEvent.WaitOne(timeSpan);
        }

        protected void OnUpgraderCompleted(object sender, UpgradeStatusChangedEventArgs e)
        {
            RaiseUpdateCompleted(e);
        }

        protected void OnUpgraderResumed(object sender, EventArgs e)
        {
            RaiseUpdateResumed();
        }

        protected IAsyncResult Run(Func<UpdateResult> operation, AsyncCallback asyncCallback, object state)
        {
            var asyncResult = new UpdateControllerAsyncResult(asyncCallback, state);
            m_idleEvent.Reset();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    asyncResult.Result = operation();
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteError(TraceSourceType.Updater, "The update operation failed: " + e);
                }
                finally
                {
                    m_idleEvent.Set();
                    asyncResult.Complete();
                }
            });
            return asyncResult;
        }
    }
}
