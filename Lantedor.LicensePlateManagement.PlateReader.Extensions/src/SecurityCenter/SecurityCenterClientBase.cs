/*
 * Queues outgoing plate reader data and sends each item through a service proxy on a background
 * processor, keeping connection, denial and server database state that decides when stored data is
 * reloaded. The constructor wires the proxy's fault event and the queue's handler,
 * ProcessOutBoundMessage, which calls the subclass's ProcessAsync and sorts failures by exception
 * type. Each failure marks the client disconnected, logs only the first occurrence of its kind,
 * reinitialises the proxy and calls HandleError. After each item, LoadPersisted runs only while
 * connected, the database is up and communication is allowed. GetSleepTime supplies a growing
 * retry delay that resets on connection or a successful send.
 */
#region Using Directives

using Lantedor.Communication;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Async;
using System;
using System.Globalization;
using System.ServiceModel;
using System.Threading;

#endregion Using Directives

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter
{
    public abstract class SecurityCenterClientBase : IDisposable
    {
        #region Fields

        /// <summary>
        /// Read only when a client is constructed, so changing it affects only clients created
        /// afterwards.
        /// </summary>
        public static int SecurityCenterProxyEventQueueSize = 500;
        protected static int UnsentDataCount;
        protected AsyncProcess AsyncProcess;
        protected volatile bool PersistedDataMayExist;
        protected SecurityCenterProxy Proxy;
        protected readonly TimeSpan TimerRetryServerDatabaseTimeSpan = TimeSpan.FromMinutes(1);
        private bool m_communicationDenied;
        private bool m_disposed;
        private bool m_firstConnectionFaultError = true;
        private bool m_firstEndpointNotFoundError = true;
        /// <summary>
        /// Holds the last delay returned by GetSleepTime, in milliseconds.
        /// </summary>
        private int m_incrementalSleep = 10000;
        private bool m_isConnected;
        /// <summary>
        /// Picks the step in GetSleepTime; 1 is the shortest delay, and it is reset to 1 on
        /// connection and after each successful send.
        /// </summary>
        private int m_sleepCounter = 1;
        private bool m_serverDatabaseIsDown;
        private Timer m_timerRetryServerDatabase;

        #endregion Fields

        #region Public Events

        public event DelegateArgVoid AllEventsProcessed
        {
            // Subscriptions made after Dispose has cleared AsyncProcess are ignored without error.
            add { if (null != AsyncProcess) AsyncProcess.QueueEmpty += value; }
            remove { if (null != AsyncProcess) AsyncProcess.QueueEmpty -= value; }
        }

        public event EventHandler Error;

        public event EventHandler<IsConnectedChangedEventArgs> IsConnectedChanged;

        #endregion Public Events

        #region Constructors
        /// <summary>
        /// The proxy must not be null, because its fault event is subscribed here.
        /// </summary>
        protected SecurityCenterClientBase(SecurityCenterProxy securityCenterProxy)
        {
            Proxy = securityCenterProxy;
            // Created with no due time, so it stays idle until ServerDatabaseIsDown is set to
            // true.
            m_timerRetryServerDatabase = new Timer(OnRetryTimerExpired);
            Proxy.CommunicationFaulted += OnCommunicationFaulted;
            PersistedDataMayExist = true;

            AsyncProcess = new AsyncProcess(SecurityCenterProxyEventQueueSize, ProcessOutBoundMessage);
            // 60 * 1000 ms gives a keep-alive period of 60 seconds.
            AsyncProcess.KeepAlivePeriod = 60 * 1000;
            AsyncProcess.UseKeepAlive = true;
        }

        #endregion Constructors
        #region Properties

        public string EndPointAddress
        {
            get { return (Proxy != null) ? Proxy.EndPointAddress : string.Empty; }
        }

        public string IpAddress
        {
            get { return (Proxy != null) ? Proxy.IpAddress : string.Empty; }
        }

        public bool IsConnected
        {
            get { return m_isConnected; }
            protected set
            {
                // Only a real change resets state and raises IsConnectedChanged, so repeated
                // assignments of the same value are harmless.
                if (value == m_isConnected) return;

                m_isConnected = value;
                if (m_isConnected)
                {
                    // Restarts the backoff, so the next GetSleepTime call returns 10000 again.
                    m_sleepCounter = 1;
                    m_firstConnectionFaultError = true;
                }
                else
                {
                    if (m_serverDatabaseIsDown)
                    {
                        // Clears the database-down flag and stops its pending retry timer, so a
                        // stale database failure does not block reloading after the next
                        // connection.
                        m_serverDatabaseIsDown = false;
                        m_timerRetryServerDatabase.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }

                if (null != IsConnectedChanged)
                    IsConnectedChanged(this, new IsConnectedChangedEventArgs(value, Proxy.CurrentEndpoint));
            }
        }

        public int WcfPort
        {
            get { return (Proxy != null) ? Proxy.WcfPort : 0; }
        }

        protected bool CommunicationDenied
        {
            get { return m_communicationDenied; }
            // Each real change is logged. Turning denial on also empties the queue and drops the
            // connection.
            set
            {
                if (m_communicationDenied == value) return;

                m_communicationDenied = value;
                Log.LogInformation("SecurityCenterClientBase", "CommunicationDenied=" + m_communicationDenied);
                if (m_communicationDenied)
                {
                    ClearMessageQueue();
                    DropConnection();
                }
            }
        }

        protected bool ServerDatabaseIsDown
        {
            get { return m_serverDatabaseIsDown; }
            set
            {
                if (value == m_serverDatabaseIsDown) return;

                m_serverDatabaseIsDown = value;
                if (m_serverDatabaseIsDown)
                    m_timerRetryServerDatabase.Change((long)TimerRetryServerDatabaseTimeSpan.TotalMilliseconds, Timeout.Infinite);
                else
                {
                    // Going from down to up reloads stored data right away, but only while
                    // connected.
                    if (IsConnected)
                        LoadPersisted();
                }
            }
        }

        #endregion Properties
        #region Public Methods

        public void ClearMessageQueue()
        {
            if (null != AsyncProcess)
                AsyncProcess.Clear();

            // Marks that stored data may exist, as the constructor does.
            PersistedDataMayExist = true;
        }

        /// <summary>
        /// Each call moves one step up the schedule: after a reset the calls return 10000, 20000,
        /// then 120000 ms for every later call until m_sleepCounter is set back to 1.
        /// </summary>
        public int GetSleepTime()
        {
            switch (m_sleepCounter)
            {
                case 1:
                    m_incrementalSleep = 10000;
                    break;

                case 2:
                    m_incrementalSleep = 20000;
                    break;

                default:
                    m_incrementalSleep = 120000;
                    break;
            }

            ++m_sleepCounter;

            return m_incrementalSleep;
        }

        #endregion Public Methods
        #region Protected Methods

        protected abstract void LoadPersisted();

        /// <summary>
        /// By default this only raises Error; subclasses can override it to deal with the item that
        /// failed.
        /// </summary>
        protected virtual void HandleError(object data)
        {
            OnError();
        }

        protected abstract void ProcessAsync(object data);

        #endregion Protected Methods
        #region Private Methods

        /// <summary>
        /// Called by the proxy's CommunicationFaulted event, subscribed in the constructor.
        /// </summary>
        private void OnCommunicationFaulted()
        {
            IsConnected = false;
            OnError();
        }

        private void OnError()
        {
            if (null != Error)
                Error(this, new EventArgs());
        }

        private void OnRetryTimerExpired(object state)
        {
            // Writes the field directly, bypassing the ServerDatabaseIsDown setter, so no
            // LoadPersisted runs here; the next processed item can reload stored data through the
            // check after the finally block.
            m_serverDatabaseIsDown = false;
        }

        private void ProcessOutBoundMessage(object data)
        {
            try
            {
                ProcessAsync(data);

                // A false flag means an endpoint-not-found warning was logged earlier, so the
                // first success after it logs recovery and re-arms that warning.
                if (!m_firstEndpointNotFoundError)
                {
                    Log.LogWarning("Gateway Client", $"Endpoint reestablished. Successfully sent data of type: {data.GetType().Name}.");
                    m_firstEndpointNotFoundError = true;
                }

                m_sleepCounter = 1;
            }
            catch (ThreadAbortException)
            {
                // ignored - we are shutting down.
            }
            catch (FaultException ex)
            {
                // FaultException and CommunicationObjectFaultedException share handling, which
                // also pauses this processing thread.
                HandleFaultedConnectionError(data, ex);
            }
            catch (CommunicationObjectFaultedException ex)
            {
                HandleFaultedConnectionError(data, ex);
            }
            catch (EndpointNotFoundException)
            {
                IsConnected = false;

                // Only the first failure after a success is logged, to avoid one warning per
                // queued item while the server is unreachable.
                if (m_firstEndpointNotFoundError)
                {
                    Log.LogWarning("Gateway Client",
                        string.Format(CultureInfo.InstalledUICulture, "Could not send data of type: {0}. Endpoint {1} not found. No further endpoint errors will be logged until reconnection", data.GetType().Name, EndPointAddress));
                    m_firstEndpointNotFoundError = false;
                }

                if (null != Proxy)
                    Proxy.InitializeProxy();

                HandleError(data);
            }
            catch (SecurityMessageException ex)
            {
                Log.LogWarning("Gateway Client", $"Problem communicating with Security Center server: {EndPointAddress}", ex);
                IsConnected = false;
                HandleError(data);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Gateway Client",
                    string.Format(CultureInfo.InstalledUICulture, "Could not send data of type: {0}", data.GetType().Name), ex);
                IsConnected = false;

                if (null != Proxy)
                    Proxy.InitializeProxy();

                HandleError(data);
            }
            // only trigger a load persisted if we are connected and not have database problems
            finally
            {
                // Runs on every outcome, so each envelope gets EndUse exactly once whether the
                // send succeeded or failed.
                if (data is ILprUnitReadDataEnvelope)
                {
                    var helper = data as ILprUnitReadDataEnvelope;
                    helper.EndUse();
                }
            }

            // A ThreadAbortException is raised again at the end of its catch block, so during
            // shutdown this check is never reached.
            if (IsConnected && !ServerDatabaseIsDown && !CommunicationDenied)
            {
                LoadPersisted();
            }
        }

        private void HandleFaultedConnectionError(object data, Exception e)
        {
            // The check avoids touching the setter when the client is already disconnected,
            // although the setter also ignores unchanged values.
            if (IsConnected)
                IsConnected = false;

            if (m_firstConnectionFaultError)
            {
                bool securityMessageException = false;
                if (e is FaultException)
                {
                    var fault = (e as FaultException).Code;
                    // A fault code with this name is logged as a security error with the exception
                    // message; any other fault is logged as a generic connection-fault warning.
                    if (fault?.Name == "LantedorWcfSecurityPluginFault")
                    {
                        securityMessageException = true;
                    }
                }

                if (securityMessageException)
                {
                    string errorMessage = string.Format(CultureInfo.InstalledUICulture, "Could not send data of type: {0}. {1}. No further connection fault errors will be logged until reconnection", data.GetType().Name, e.Message);
                    Log.LogError("Gateway Client Security", errorMessage, e);
                }
                else
                {
                    string errorMessage = string.Format(CultureInfo.InstalledUICulture, "Could not send data of type: {0}. Connection Fault. No further connection fault errors will be logged until reconnection", data.GetType().Name);
                    Log.LogWarning("Gateway Client", errorMessage, e);

                }

                // Once cleared, later connection faults skip logging but still sleep, reinitialise
                // the proxy and call HandleError.
                m_firstConnectionFaultError = false;
            }

            // Blocks the queue's processing thread for 5 seconds, delaying every later item in the
            // queue.
            Thread.Sleep(TimeSpan.FromSeconds(5));

            if (null != Proxy)
                Proxy.InitializeProxy();

            HandleError(data);
        }

        protected void DropConnection()
        {
            // Proxy must not be null here, so calling this after Dispose would fail.
            Proxy.DropConnection();
            IsConnected = false;
        }
        #endregion Private Methods
        #region

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (null != AsyncProcess)
                    {
                        // Keep-alive is switched off before disposing, and the field is nulled so
                        // that later calls to ClearMessageQueue and the event accessors do
                        // nothing.
                        AsyncProcess.UseKeepAlive = false;
                        AsyncProcess.Dispose();
                        AsyncProcess = null;
                    }

                    if (Proxy != null)
                    {
                        Proxy.Dispose();
                        // After this, EndPointAddress and IpAddress return empty strings and
                        // WcfPort returns 0.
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
        #endregion
    }
}
