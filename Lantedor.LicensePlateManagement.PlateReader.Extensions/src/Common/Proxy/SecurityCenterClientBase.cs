/*
 * Sends outbound data to a Security Center service through a proxy and tracks connection health.
 * The constructor queues data on an AsyncProcess whose callback, ProcessOutBoundMessage, passes
 * each item to the subclass's ProcessAsync. Failures mark the client disconnected, rebuild the
 * proxy channel and raise Error, and repeated failures are logged only once until a send succeeds.
 * After each item, persisted data is reloaded only when the client is connected, the server
 * database is not flagged down and communication is not denied. A one-shot timer clears the
 * database-down flag after a minute, and GetSleepTime gives subclasses a growing back-off delay.
 */
using System;
using System.Globalization;
using System.ServiceModel;
using System.Threading;

using Qualazo.Common.Utilities.WcfSecurity;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Async;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy
{
    public abstract class SecurityCenterClientBase<T> where T : class
    {
        /// <summary>
        /// Delay before the database-down flag is cleared by the retry timer, armed by the
        /// ServerDatabaseIsDown setter as 60000 ms.
        /// </summary>
        protected readonly TimeSpan TimerRetryServerDatabaseTimeSpan = TimeSpan.FromMinutes(1);

        protected AsyncProcess AsyncProcess;
        /// <summary>
        /// Static, so it is shared by every client instance of the same closed generic type.
        /// </summary>
        protected static int UnsentDataCount;
        protected SecurityCenterProxy<T> Proxy;
        /// <summary>
        /// Volatile because it is read and written from the queue's callback thread as well as by
        /// callers; ClearMessageQueue sets it back to true.
        /// </summary>
        protected volatile bool PersistedDataMayExist;

        /// <summary>
        /// Back-off steps in milliseconds returned by GetSleepTime: first, second, then every later
        /// call.
        /// </summary>
        private const int SLEEP_INCR0 = 10000;
        private const int SLEEP_INCR1 = 20000;
        private const int SLEEP_INCR2 = 120000;

        private bool m_communicationDenied;
        private bool m_disposed;
        private bool m_isConnected;
        private bool m_serverDatabaseIsDown;
        private Timer m_timerRetryServerDatabase;
        private bool m_firstConnectionFaultError = true;
        private bool m_firstEndpointNotFoundError = true;

        private int m_incrementalSleep = SLEEP_INCR0;
        /// <summary>
        /// Which back-off step GetSleepTime uses next; reset to 1 on connecting and after each
        /// successful send.
        /// </summary>
        private int m_sleepCounter = 1;

        /// <summary>
        /// Read only in the constructor, so a change affects only clients created afterwards.
        /// </summary>
        public static int SecurityCenterProxyEventQueueSize = 500;

        /// <summary>
        /// Forwards subscriptions to the queue's QueueEmpty event; once Dispose has nulled
        /// AsyncProcess, add and remove are silently ignored.
        /// </summary>
        public event DelegateArgVoid AllEventsProcessed
        {
            add
            {
                if (AsyncProcess != null)
                {
                    AsyncProcess.QueueEmpty += value;
                }
            }

            remove
            {
                if (AsyncProcess != null)
                {
                    AsyncProcess.QueueEmpty -= value;
                }
            }
        }

        public event EventHandler Error;

        public event EventHandler<IsConnectedChangedEventArgs> IsConnectedChanged;

        public String EndPointAddress
        {
            get
            {
                if (Proxy != null)
                {
                    return Proxy.EndPointAddress;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public String IpAddress
        {
            get
            {
                if (Proxy != null)
                {
                    return Proxy.IpAddress;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public bool IsConnected
        {
            get
            {
                return m_isConnected;
            }

            protected set
            {
                // Same-value writes return early, so IsConnectedChanged fires only on real
                // transitions.
                if (value == m_isConnected)
                {
                    return;
                }

                m_isConnected = value;

                if (m_isConnected)
                {
                    // Connecting restarts the back-off, so the next GetSleepTime call returns
                    // 10000 again.
                    m_sleepCounter = 1;
                }
                else if (m_serverDatabaseIsDown)
                {
                    m_serverDatabaseIsDown = false;

                    // Stop waiting for the retry timer if we are disconnected
                    m_timerRetryServerDatabase.Change(-1, -1);
                }

                if (IsConnectedChanged != null)
                {
                    // The event carries the new state and the endpoint the proxy last built.
                    IsConnectedChanged(this, new IsConnectedChangedEventArgs(value, Proxy.CurrentEndpoint));
                }
            }
        }

        public int WcfPort
        {
            get
            {
                if (Proxy != null)
                {
                    return Proxy.WcfPort;
                }
                else
                {
                    return 0;
                }
            }
        }

        protected bool CommunicationDenied
        {
            get
            {
                return m_communicationDenied;
            }

            set
            {
                if (m_communicationDenied == value)
                {
                    return;
                }

                // The log entry and side effects occur only when the value actually changes.
                m_communicationDenied = value;
                Logger.Log.LogInformation("SecurityCenterClientBase", "CommunicationDenied=" + m_communicationDenied);

                if (m_communicationDenied)
                {
                    // Denial empties pending work and closes the channel; the cleared queue also
                    // marks persisted data as possibly present again.
                    ClearMessageQueue();
                    DropConnection();
                }
            }
        }

        protected bool ServerDatabaseIsDown
        {
            get
            {
                return m_serverDatabaseIsDown;
            }

            set
            {
                if (value == m_serverDatabaseIsDown)
                {
                    return;
                }

                m_serverDatabaseIsDown = value;

                if (m_serverDatabaseIsDown)
                {
                    // One-shot: the period is Timeout.Infinite, so the callback runs once after
                    // one minute unless the timer is changed again.
                    m_timerRetryServerDatabase.Change((long)TimerRetryServerDatabaseTimeSpan.TotalMilliseconds, Timeout.Infinite);
                }
                else
                {
                    // Clearing the flag while connected resumes sending stored data at once; while
                    // disconnected, the reload waits for a later successful send.
                    if (IsConnected)
                    {
                        LoadPersisted();
                    }
                }
            }
        }

        /// <summary>
        /// The proxy must not be null: the event subscription below dereferences it and would throw
        /// NullReferenceException.
        /// </summary>
        protected SecurityCenterClientBase(SecurityCenterProxy<T> securityCenterProxy)
        {
            Proxy = securityCenterProxy;

            // A timer built with only a callback does not run until Change is called, which
            // happens in the ServerDatabaseIsDown setter.
            m_timerRetryServerDatabase = new Timer(OnRetryTimerExpired);
            Proxy.CommunicationFaulted += OnCommunicationFaulted;

            PersistedDataMayExist = true;

            // Queue capacity comes from the static size; every dequeued item is handled by
            // ProcessOutBoundMessage.
            AsyncProcess = new AsyncProcess(SecurityCenterProxyEventQueueSize, ProcessOutBoundMessage);
            AsyncProcess.KeepAlivePeriod = 60000;
            AsyncProcess.UseKeepAlive = true;

        }

        #region IDisposable
        /// <summary>
        /// Method to clean up resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Method to clean up resources.
        /// </summary>
        /// <param name="disposing">Flag to indicate calling dispose from dispose method or finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // Resources are released only on the first call with disposing true; the flag is set
            // even on a finalizer call.
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (AsyncProcess != null)
                    {
                        // Keep-alive is switched off before the queue is disposed.
                        AsyncProcess.UseKeepAlive = false;
                        AsyncProcess.Dispose();
                        AsyncProcess = null;
                    }

                    if (Proxy != null)
                    {
                        Proxy.Dispose();
                        Proxy = null;
                    }

                    if (m_timerRetryServerDatabase != null)
                    {
                        m_timerRetryServerDatabase.Dispose();
                        m_timerRetryServerDatabase = null;
                    }
                }
            }

            m_disposed = true;
        }
        #endregion IDisposable

        /// <summary>
        /// Raised by the proxy when its channel factory faults; it marks the client disconnected
        /// and then raises Error.
        /// </summary>
        private void OnCommunicationFaulted()
        {
            IsConnected = false;

            OnError();
        }

        protected abstract void LoadPersisted();

        protected abstract void ProcessAsync(Object data);

        private void OnError()
        {
            if (Error != null)
            {
                Error(this, new EventArgs());
            }
        }

        /// <summary>
        /// Writes the field rather than the property, so no LoadPersisted call happens here; stored
        /// data resumes after the next successful send passes the check at the end of
        /// ProcessOutBoundMessage.
        /// </summary>
        private void OnRetryTimerExpired(object state)
        {
            m_serverDatabaseIsDown = false;
        }

        public void ClearMessageQueue()
        {
            if (AsyncProcess != null)
            {
                AsyncProcess.Clear();
            }

            // After a clear, data may exist only in persistent storage, so the subclass is told to
            // look there.
            PersistedDataMayExist = true;
        }

        /// <summary>
        /// Each call advances the step: the first three calls return 10000, 20000 and 120000, and
        /// later calls stay at 120000 until a connection or a successful send resets the counter.
        /// </summary>
        public int GetSleepTime()
        {
            switch (m_sleepCounter)
            {
                case 1:
                    m_incrementalSleep = SLEEP_INCR0;
                    break;
                case 2:
                    m_incrementalSleep = SLEEP_INCR1;
                    break;
                default:
                    m_incrementalSleep = SLEEP_INCR2;
                    break;
            }
            m_sleepCounter++;

            return m_incrementalSleep;
        }

        protected void DropConnection()
        {
            // The channel is closed before the flag is cleared, so IsConnectedChanged handlers see
            // the connection already gone.
            Proxy.DropConnection();
            IsConnected = false;
        }

        /// <summary>
        /// Subclasses can override this to keep or requeue the failed data; by default it only
        /// raises Error.
        /// </summary>
        protected virtual void HandleError(Object data)
        {
            OnError();
        }

        /// <summary>
        /// Queue callback: one attempt per item, with each failure type mapped to its own logging,
        /// reconnect and error path.
        /// </summary>
        private void ProcessOutBoundMessage(Object data)
        {
            try
            {
                ProcessAsync(data);

                // A false flag means an endpoint-not-found error was logged earlier, so recovery
                // is reported once and logging is re-armed.
                if (!m_firstEndpointNotFoundError)
                {
                    Logger.Log.LogWarning("Gateway Client", String.Format("Endpoint reestablished. Successfully sent data of type: {0}.", data.GetType().Name));
                    m_firstEndpointNotFoundError = true;
                }

                // Re-arms the one-time connection fault log.
                m_firstConnectionFaultError = true;

                // To reconnect fast, all incremental value is setup to 1
                m_sleepCounter = 1;
            }
            catch (ThreadAbortException)
            {
                // Thread is being aborted
            }
            catch (FaultException faultException)
            {
                // WCF faults, including the security plugin fault, are classified in
                // HandleFaultedConnectionError.
                HandleFaultedConnectionError(data, faultException);
            }
            catch (CommunicationObjectFaultedException communicationObjectFaultedException)
            {
                HandleFaultedConnectionError(data, communicationObjectFaultedException);
            }
            catch (EndpointNotFoundException)
            {
                IsConnected = false;
                // Logged only on the first failure; later ones stay silent until a send succeeds.
                if (m_firstEndpointNotFoundError)
                {
                    var log = String.Format(CultureInfo.InstalledUICulture,
                                            "Could not send data of type: {0}. Endpoint {1} not found. " +
                                            "No further endpoint errors will be logged until reconnection",
                                             data.GetType().Name,
                                             EndPointAddress);
                    Logger.Log.LogWarning("Gateway Client",log);
                    m_firstEndpointNotFoundError = false;
                }

                if (Proxy != null)
                {
                    // Rebuilds the channel against the address the proxy's failover list returns
                    // next.
                    Proxy.InitializeProxy();
                }

                HandleError(data);
            }
            catch (SecurityMessageException securityMessageException)
            {
                // This exception is thrown if there is a problem of type Security Token -> We have a problem communicating with the Security Center server
                Logger.Log.LogWarning("Gateway Client", String.Format("Problem communicating with Security Center server: {0}", EndPointAddress), securityMessageException);
                IsConnected = false; // We set IsConnected to False so we can Reconnect to the other UPs
                HandleError(data);
            }
            catch (Exception exception)
            {
                if (exception is SecurityMessageException)
                {
                    if (m_firstConnectionFaultError)
                    {
                        var log = String.Format(CultureInfo.InstalledUICulture,
                                                "Could not send data of type: {0}. {1}. " +
                                                "No further connection fault errors will be logged until reconnection",
                                                 data.GetType().Name,
                                                 exception.Message);
                        Logger.Log.LogError("Gateway Client", log, exception);
                        m_firstConnectionFaultError = false;
                    }
                }
                else
                {
                    // Any other failure is logged on every occurrence, with no throttling.
                    Logger.Log.LogWarning("Gateway Client", String.Format(CultureInfo.InstalledUICulture, "Could not send data of type: {0}", data.GetType().Name), exception);
                }
                IsConnected = false;

                if (Proxy != null)
                {
                    Proxy.InitializeProxy();
                }

                HandleError(data);
            }
            finally
            {
                // Envelopes are released whether the send succeeded or failed.
                if (data is ILprUnitReadDataEnvelope)
                {
                    ILprUnitReadDataEnvelope eventData = (data as ILprUnitReadDataEnvelope);
                    eventData.EndUse();
                }
            }

            // A successful send to a reachable, permitted server triggers the load of stored data;
            // a failed send has already cleared IsConnected, so nothing loads.
            if (IsConnected && !ServerDatabaseIsDown && !CommunicationDenied)
            {
                LoadPersisted();
            }
        }

        /// <summary>
        /// Shared handling for FaultException and CommunicationObjectFaultedException: disconnect,
        /// log once, pause, rebuild the channel, then HandleError.
        /// </summary>
        private void HandleFaultedConnectionError(Object data, Exception e)
        {
            if (IsConnected)
            {
                IsConnected = false;
            }

            if (m_firstConnectionFaultError)
            {
                bool isFaultExceptionSecurityIssue = false;

                if (e is FaultException)
                {
                    var code = ((FaultException)e).Code;
                    // A fault counts as a security problem only when its code name matches this
                    // exact string; any other code, or none, goes to the generic branch.
                    if (code != null && code.Name == "LantedorWcfSecurityPluginFault")
                    {
                        isFaultExceptionSecurityIssue = true;
                    }
                }

                if (isFaultExceptionSecurityIssue)
                {
                    var log = String.Format(CultureInfo.InstalledUICulture,
                                            "Could not send data of type: {0}. {1}. " +
                                            "No further connection fault errors will be logged until reconnection",
                                             data.GetType().Name, e.Message);
                    Logger.Log.LogError("Gateway Client Security", log, e);
                }
                else // Unknown WCF fault
                {
                    var log = String.Format(CultureInfo.InstalledUICulture,
                                            "Could not send data of type: {0}. Connection Fault. No further connection fault errors" +
                                            " will be logged until reconnection", data.GetType().Name);
                    Logger.Log.LogWarning("Gateway Client", log, e);
                }

                m_firstConnectionFaultError = false;
            }

            // Blocks the thread running the callback for five seconds before reconnecting, so the
            // next queued item is not processed during that pause.
            Thread.Sleep(TimeSpan.FromSeconds(5));

            if (Proxy != null)
            {
                Proxy.InitializeProxy();
            }

            HandleError(data);
        }
    }
}
