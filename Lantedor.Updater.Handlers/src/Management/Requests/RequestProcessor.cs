using System;
using System.Collections.Generic;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using System.Threading;
using Lantedor.Updater.Shared.Messaging.Service;

namespace Lantedor.Updater.Handlers.Management.Requests
{
    /// <summary>
    ///     Executes requests sent by the Patroller server.
    /// </summary>
    internal abstract class RequestProcessor : IDisposable
    {
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);

        private readonly Timer m_pingTimer;

        private readonly object m_pingLock = new object();

        private bool m_pingActive;

        /// <summary>
        ///     Initializes a new instance of the <see cref="RequestProcessor" /> class.
        /// </summary>
        /// <param name="context">The request processor context.</param>
        protected RequestProcessor(RequestProcessorContext context)
        {
            Context = context;
            m_pingTimer = new Timer(OnPingTimerElapsed, null, -1, -1);
        }

        /// <summary>
        ///     Event signaled when a request has been processed.
        /// </summary>
        public event EventHandler<EventArgs> RequestProcessed;

        /// <summary>
        /// Gets a value indicating whether this <see cref="RequestProcessor"/> instance is disposed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if disposed; otherwise, <c>false</c>.
        /// </value>
        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>
        /// The context.
        /// </value>
        protected RequestProcessorContext Context { get; private set; }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        ///     Starts processing the request.
        /// </summary>
        /// <param name="request">The request.</param>
        public abstract void Execute(MobileSharpRequest request);

        /// <summary>
        /// Called when application unexpectedly disconnects.
        /// </summary>
        public virtual void HandleApplicationDisconnection()
        {

        }

        /// <summary>
        /// Called when applications reconnect. Replaces the applications of the mobile sharp host.
        /// </summary>
        /// <param name="mainApplication">The main application reconnecting.</param>
        /// <param name="additionalApplications">The additional applications reconnecting.</param>
        public virtual void HandleApplicationReconnection(Application mainApplication, Application[] additionalApplications)
        {
            if (Context.MobileSharpHost == null)
                return;

            var applications = new List<Application> { mainApplication };
            applications.AddRange(additionalApplications);
            Context.MobileSharpHost.ReplaceApplications(applications);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            Disposed = true;

            if (!disposing)
                return;

            StopPing();
            m_pingTimer.Dispose();
        }

        /// <summary>
        /// Invoked on ping timer elapsed.
        /// </summary>
        /// <param name="state">The timer state.</param>
        private void OnPingTimerElapsed(object state)
        {
            PingPatroller();
        }

        /// <summary>
        /// Raises the request processed event.
        /// </summary>
        protected void RaiseRequestProcessed()
        {
            if (RequestProcessed != null)
                RequestProcessed(this, new EventArgs());
        }

        /// <summary>
        /// Sends the message and complete request.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void SendMessageAndCompleteRequest(MobileSharpMessage message)
        {
            try
            {
                try
                {
                    if (!Context.Proxy.IsConnected)
                    {
                        Logger.Instance.WriteWarning(TraceSourceType.UpdateHandlerRequest, string.Format("Message {0} cannot be sent because the UpdaterService is not connected.", message.GetType().Name));
                        return;
                    }

                    Context.Proxy.Send(message);
                }
                catch (ObjectDisposedException)
                {
                }
            }
            finally
            {
                RaiseRequestProcessed();
            }
        }

        /// <summary>
        /// Sends a ping (start request) to UpdaterService.
        ///  Timeout is set to -1 after each request. The goal of calling theses ping is to extend timeout process.
        /// </summary>
        protected void StartPing()
        {
            lock (m_pingLock)
            {
                m_pingActive = true;
                m_pingTimer.Change(PingInterval, TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// Stops the ping.
        /// </summary>
        protected void StopPing()
        {
            try
            {
                lock (m_pingLock)
                {
                    m_pingActive = false;
                    m_pingTimer.Change(-1, -1);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteDebug(e.Message);
            }
        }

        /// <summary>
        /// Pings Patroller and set new timeout.
        /// </summary>
        private void PingPatroller()
        {
            lock (m_pingLock)
            {
                if (!m_pingActive)
                    return;
            }

            try
            {
                if (Context == null || Context.Proxy == null)
                    return;

                Context.Proxy.Send(new UpdatePingNotification());
            }
            catch (Exception e)
            {
                Logger.Instance.WriteDebug(string.Format("-- Failed to send ping to Patroller: {0}", e.Message));
            }
            finally
            {
                lock (m_pingLock)
                {
                    if (m_pingActive)
                        StartPing();
                }
            }
        }
    }
}
