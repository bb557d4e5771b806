using System;
using System.Threading;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Provider;

namespace Lantedor.Updater.Shared.Runtime {
    /// <summary>
    /// Base class for a host handler.
    /// </summary>
    [Serializable]
    public abstract class HostHandler : IHostHandler {
        /// <summary>
        /// Sends a notification to the host provider.
        /// </summary>
        /// <param name="notification">The notification.</param>
        public abstract void SendNotification(ProviderStatusNotification notification);

        /// <summary>
        /// Gets the current host on which this handler is running.
        /// </summary>
        /// <value>
        /// An instance of <see cref="Host"/> on which this handler is currently running.
        /// </value>
        public Host CurrentHost { get; private set; }

        /// <summary>
        /// Gets a <see cref="Boolean"/> value indicating whether the object was disposed.
        /// </summary>
        /// <value>
        /// A Boolean value indicating whether the object was disposed.
        /// </value>
        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets the ready event.
        /// </summary>
        /// <value>
        /// The ready event.
        /// </value>
        public AutoResetEvent ReadyEvent { get; protected set; }

        /// <summary>
        /// Gets the Updater Service application.
        /// </summary>
        /// <value>
        /// An instance of <see cref="UpdaterServiceApplication"/>.
        /// </value>
        public UpdaterServiceApplication UpdaterServiceApplication { get; private set; }

        /// <summary>
        /// Gets the type of the supported application.
        /// </summary>
        /// <value>
        /// The type of the supported application.
        /// </value>
        public abstract Type SupportedApplication { get; }

        private readonly object m_greetingsReceivedSyncRoot = new object();
        private bool m_greetingsReceived;

        /// <summary>
        /// Occurs when the current host has changed.
        /// </summary>
        public event EventHandler<EventArgs> CurrentHostChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="HostHandler"/> class.
        /// </summary>
        /// <param name="host">The host.</param>
        protected HostHandler(Host host, UpdaterServiceApplication updaterServiceApplication) {
            Logger.Instance.AppendLogger(new TraceSwitchLogger(UpdaterServiceConfiguration.DataPath));

            CurrentHost = host;
            UpdaterServiceApplication = updaterServiceApplication;
            ReadyEvent = new AutoResetEvent(false);
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; 
        /// <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing) {
            if (Disposed)
                return;

            Disposed = true;

            if (!disposing)
                return;

            ReadyEvent.Close();
        }

        #endregion

        /// <summary>
        /// Called when an update has completed.
        /// </summary>
        /// <param name="application">The application on which the update was done.</param>
        /// <param name="result">The result.</param>
        /// <param name="state">Any additional state that was passed along.</param>
        public virtual void OnUpdateCompleted(Application application, Result result, object state) {
        }

        /// <summary>
        /// Method called to handle when a goodbye message is received.
        /// </summary>
        public virtual void HandleGoodbye() {
            lock (m_greetingsReceivedSyncRoot) {
                if (!m_greetingsReceived)
                    return;

                m_greetingsReceived = false;
                Logger.Instance.WriteInfo(TraceSourceType.UpdaterService,
                                          "** Application has been disconnected **");
            }
        }

        /// <summary>
        /// Method called to handle when a greeting message is received.
        /// </summary>
        /// <param name="mainApplication">The main application.</param>
        /// <param name="additionalApplications">The additional applications linked to the main application.</param>
        public virtual void HandleGreetings(Application mainApplication, Application[] additionalApplications) {
            lock (m_greetingsReceivedSyncRoot) {
                m_greetingsReceived = true;

                CurrentHost.ClearAttachedHosts();
                CurrentHost.MainApplication = mainApplication;

                if (mainApplication.Type != ApplicationType.SharpOS)
                    CurrentHost.AddApplication(UpdaterServiceApplication);

                CurrentHost.AddApplications(additionalApplications);
                CurrentHost.UpdateLatestPackageInstalled();

                NotifyHostChange();
            }
        }

        /// <summary>
        /// Injects an update.
        /// </summary>
        /// <param name="update">The update.</param>
        /// <returns>An instance of <see cref="Result"/>.</returns>
        public virtual Result InjectUpdate(Update update) {
            return Result.BuildUnsupportedUpdate();
        }

        /// <summary>
        /// Notifies the host change.
        /// </summary>
        protected void NotifyHostChange() {
            RaiseCurrentHostChanged();
        }

        /// <summary>
        /// Raises the <see cref="CurrentHostChanged"/> event.
        /// </summary>
        private void RaiseCurrentHostChanged() {
            var eventHandler = CurrentHostChanged;
            if (eventHandler != null)
                eventHandler(this, new EventArgs());
        }
    }
}
