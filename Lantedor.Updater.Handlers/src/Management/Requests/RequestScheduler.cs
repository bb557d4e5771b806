/*
 * Runs queued requests one at a time on a dedicated background thread. QueueRequest adds a request
 * under the queue lock and signals the worker. The worker then takes the request, gets its
 * processor from the factory, subscribes to RequestProcessed, calls Execute and blocks until the
 * processor reports completion; OnProcessorRequestProcessed detaches and clears the current
 * processor and releases the worker for the next request. Disconnection and reconnection notices
 * go, under m_currentProcessorSyncRoot, to whichever processor is current. Dispose drops pending
 * requests, wakes and closes both events, disposes the factory and gives the worker five seconds
 * before aborting it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Service;

namespace Lantedor.Updater.Handlers.Management.Requests
{
    /// <summary>
    ///     Object in charge to queue and execute package management requests.
    ///     Only one request can be executed at a time.
    /// </summary>
    internal sealed class RequestScheduler : IDisposable
    {
        /// <summary>
        /// Starts signaled. It is reset before each Execute and set again by
        /// OnProcessorRequestProcessed, so the worker can wait here for a processor that finishes
        /// asynchronously.
        /// </summary>
        private readonly AutoResetEvent m_canProcessRequestEvent = new AutoResetEvent(true);
        private readonly Queue<MobileSharpRequest> m_pendingRequests;
        private readonly Thread m_processingThread;
        /// <summary>
        /// Auto-reset, so one Set wakes the worker once. Requests queued while another one runs are
        /// still handled, because the worker only waits when the queue is empty.
        /// </summary>
        private readonly AutoResetEvent m_requestAvailableEvent = new AutoResetEvent(false);

        private readonly RequestProcessorFactory m_requestProcessorFactory;
        /// <summary>
        /// Guards m_currentProcessor against the completion callback and the disconnection and
        /// reconnection handlers, which arrive on other threads.
        /// </summary>
        private readonly object m_currentProcessorSyncRoot = new object();

        /// <summary>
        /// Non-null only from the moment a processor is chosen until its completion has been
        /// handled.
        /// </summary>
        private RequestProcessor m_currentProcessor;
        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestScheduler" /> class.
        /// </summary>
        /// <param name="context">The request processor context.</param>
        public RequestScheduler(RequestProcessorContext context)
        {
            m_pendingRequests = new Queue<MobileSharpRequest>();
            m_requestProcessorFactory = new RequestProcessorFactory(context);
            // A background thread does not keep the process alive at shutdown, and it runs below
            // normal priority.
            m_processingThread = new Thread(ProcessRequestWorkItem)
                                     {
                                         IsBackground = true,
                                         Priority = ThreadPriority.BelowNormal
                                     };
            m_processingThread.Start();
        }

        /// <summary>
        /// True only while an update or rollback request is being processed; an inventory or
        /// synchronization request, or no request at all, gives false.
        /// </summary>
        public bool IsUpdating
        {
            get
            {
                lock (m_currentProcessorSyncRoot)
                {
                    return m_currentProcessor is UpdateRequestProcessor ||
                           m_currentProcessor is RollbackRequestProcessor;
                }
            }
        }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Called when the application unexpectedly disconnects.
        /// </summary>
        public void HandleApplicationDisconnection()
        {
            // Holding the lock keeps completion handling from clearing the current processor while
            // it is being notified.
            lock (m_currentProcessorSyncRoot)
            {
                // We're currently processing a request. Notify the processor that an application is disconnecting
                // unexpectedly, and abort its execution.
                if (m_currentProcessor != null)
                    m_currentProcessor.HandleApplicationDisconnection();
            }
        }

        /// <summary>
        /// Called when a client reconnects.
        /// </summary>
        public void HandleClientReconnection(Application mainApplication, Application[] additionalApplications)
        {
            lock (m_currentProcessorSyncRoot)
            {
                // We're currently processing a request (e.g. Updating clients are reconnected after an upgrade).
                // Notify the processor of the reconnection and allow the request to continue processing, e.g. update the MobileSharpHost, etc.
                if (m_currentProcessor != null)
                    m_currentProcessor.HandleApplicationReconnection(mainApplication, additionalApplications);
            }
        }

        /// <summary>
        ///     Queues the mobileSharpRequest.
        /// </summary>
        /// <param name="mobileSharpRequest">Mobile Sharp request.</param>
        public void QueueRequest(MobileSharpRequest mobileSharpRequest)
        {
            // The worker dequeues from the same queue on its own thread, so both sides lock it.
            lock (m_pendingRequests)
            {
                m_pendingRequests.Enqueue(mobileSharpRequest);
            }

            // The event is set after the lock is released; the worker checks the queue again once
            // it wakes, so no request is missed.
            m_requestAvailableEvent.Set();
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;

            if (!disposing)
                return;

            // Pending requests are dropped without ever being executed.
            m_pendingRequests.Clear();
            // Wakes a worker that is blocked waiting for a request; it then sees m_disposed and
            // leaves its loop.
            m_requestAvailableEvent.Set();
            m_requestAvailableEvent.Close();

            // Releases a worker that is blocked waiting for the current processor to finish.
            m_canProcessRequestEvent.Set();
            m_canProcessRequestEvent.Close();
            m_requestProcessorFactory.Dispose();


            // Gives the worker up to 5 seconds, for example to return from a long Execute, before
            // aborting it.
            if (!m_processingThread.Join(TimeSpan.FromSeconds(5)))
                m_processingThread.Abort();

            // Detaches and clears any processor still current. Because m_disposed is already true,
            // the handler returns before touching the closed event.
            OnProcessorRequestProcessed(null, new EventArgs());
        }

        /// <summary>
        ///     Called when the request processor has finished to process its request.
        /// </summary>
        /// <param name="sender">Processor</param>
        /// <param name="e">Event Args</param>
        private void OnProcessorRequestProcessed(object sender, EventArgs e)
        {
            try
            {
                lock (m_currentProcessorSyncRoot)
                {
                    // Null when completion was already handled, for example after the failure path
                    // or Dispose, so a repeated call does nothing.
                    if (m_currentProcessor == null)
                        return;

                    // The same processor instance is reused for later requests of its type.
                    // Without this unsubscribe, each request would add another handler, and the
                    // handler would run several times per completion.
                    m_currentProcessor.RequestProcessed -= OnProcessorRequestProcessed;
                    m_currentProcessor = null;
                }

                // After disposal the event is closed and must not be set.
                if (m_disposed)
                    return;

                // Lets the worker return from its wait after Execute.
                m_canProcessRequestEvent.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Returns null when the queue is empty instead of throwing.
        /// </summary>
        private MobileSharpRequest GetPendingRequest()
        {
            lock (m_pendingRequests)
            {
                if (m_pendingRequests.Count > 0)
                    return m_pendingRequests.Dequeue();
            }
            return null;
        }

        private bool IsRequestPending()
        {
            lock (m_pendingRequests)
            {
                return m_pendingRequests.Count > 0;
            }
        }

        /// <summary>
        ///     Invoked on request received.
        /// </summary>
        private void ProcessRequestWorkItem()
        {
            try
            {
                while (!m_disposed)
                {
                    // The worker waits only on an empty queue. A Set made while a request was
                    // running leaves the event signaled, so the next wait returns at once.
                    if (!IsRequestPending())
                    {
                        m_requestAvailableEvent.WaitOne();
                    }

                    if (m_disposed)
                        break;

                    // Can be null if the worker woke from a leftover signal after the queue was
                    // already drained; the loop then goes round and waits again.
                    MobileSharpRequest mobileSharpRequest = GetPendingRequest();

                    if (mobileSharpRequest != null)
                    {
                        try
                        {
                            Logger.Instance.WriteInfo(TraceSourceType.UpdateHandlerRequest, string.Format("--> Processing {0}.", mobileSharpRequest.GetType().Name));
                            m_currentProcessor = m_requestProcessorFactory.Get(mobileSharpRequest);
                            m_currentProcessor.RequestProcessed += OnProcessorRequestProcessed;
                            // The reset comes before Execute, so a completion raised synchronously
                            // inside Execute sets the event after the reset, and the wait below
                            // returns at once.
                            m_canProcessRequestEvent.Reset();
                            m_currentProcessor.Execute(mobileSharpRequest);
                            // Blocks until the processor raises RequestProcessed, or until Dispose
                            // sets the event.
                            m_canProcessRequestEvent.WaitOne();
                        }
                        catch (ThreadAbortException)
                        {
                            Logger.Instance.WriteInfo(TraceSourceType.UpdateHandlerRequest, "The thread has been interrupted.");
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.WriteError(TraceSourceType.UpdateHandlerRequest, ex);
                            // Execute or the factory lookup threw. This runs the completion path
                            // to detach the processor, so the next request can start; if no
                            // processor was assigned, the handler returns early.
                            OnProcessorRequestProcessed(this, new EventArgs());
                        }
                        finally
                        {
                            // Logged whether the request succeeded or failed.
                            Logger.Instance.WriteInfo(TraceSourceType.UpdateHandlerRequest, string.Format("--> {0} processed.", mobileSharpRequest.GetType().Name));
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
