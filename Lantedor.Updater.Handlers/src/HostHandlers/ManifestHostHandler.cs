/*
 * Serves as the base for host handlers that talk to the update provider, owning a ProviderProxy
 * built from the client's Security Center endpoint and a lazily built UpdateScopeDispatcher.
 * Scopes announced by the provider through UpdatesAvailable are queued on the dispatcher.
 * Subclasses supply the dispatcher through BuildManifestDispatcher, and use these helpers to pause
 * or resume its processing and to discard or fetch update contexts.
 */
using System;
using System.Collections.Generic;

using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Handlers.Updaters;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater.Handlers.HostHandlers
{
    /// <summary>
    ///     Describes the base class of manifest-aware hosts. Those hosts are dealing with the provider. They have access to
    ///     manifest processing specific.
    /// </summary>
    internal abstract class ManifestHostHandler : HostHandler
    {
        private readonly IUpdaterCallback m_updaterCallback;
        private readonly object m_manifestProcessorSyncRoot = new object();
        private UpdateScopeDispatcher m_updateScopeDispatcher;

        protected ManifestHostHandler(Host host, UpdaterServiceApplication updaterServiceApplication,
            ClientApplication application, IUpdaterCallback updaterCallback) : base(host, updaterServiceApplication)
        {
            m_updaterCallback = updaterCallback;
            Proxy = new ProviderProxy(application.SecurityCenterEndPoint);
            Proxy.UpdatesAvailable += OnProviderClientUpdatesAvailable;
        }

        #region Properties
        protected UpdateScopeDispatcher Dispatcher
        {
            get
            {
                lock (m_manifestProcessorSyncRoot)
                {
                    // Built on first access under the lock and then cached, so
                    // BuildManifestDispatcher runs once per handler.
                    return m_updateScopeDispatcher ?? (m_updateScopeDispatcher = BuildManifestDispatcher());
                }
            }
        }

        protected ProviderProxy Proxy { get; private set; }
        #endregion

        #region Protected
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    // Uses the field rather than the getter so that disposal does not build a
                    // dispatcher that was never used.
                    if (m_updateScopeDispatcher != null)
                    {
                        m_updateScopeDispatcher.Dispose();
                    }

                    Proxy.UpdatesAvailable -= OnProviderClientUpdatesAvailable;
                    Proxy.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        protected IUpdaterCallback UpdaterCallback
        {
            get { return m_updaterCallback; }
        }
        #endregion

        #region Callbacks
        private void OnProviderClientUpdatesAvailable(object sender, UpdatesNotificationEventArgs e)
        {
            QueueScopes(e.Message.Scopes);
        }
        #endregion

        protected abstract UpdateScopeDispatcher BuildManifestDispatcher();

        public void DisableProcessing(bool waitForCurrentScopeToBeProcessed)
        {
            // true calls WaitForDispatchToBeDisabled and false calls DisableProcessing; either way
            // the dispatcher is built if needed.
            if (waitForCurrentScopeToBeProcessed)
            {
                Dispatcher.WaitForDispatchToBeDisabled();
            }
            else
            {
                Dispatcher.DisableProcessing();
            }
        }

        public void EnableProcessing()
        {
            // Reads the field directly, so the dispatcher must already have been built through
            // Dispatcher, for example by DisableProcessing.
            m_updateScopeDispatcher.EnableProcessing();
        }

        public override void HandleGoodbye()
        {
            base.HandleGoodbye();

            // The proxy is disconnected after the base handling, and the dispatcher is touched
            // only if one was built.
            Proxy.Disconnect();

            // Clear all updates setup by the host as they can't be applied since the host is about to be closed.
            if (m_updateScopeDispatcher != null)
            {
                m_updateScopeDispatcher.ClearUpdates();
            }
        }

        public override void SendNotification(ProviderStatusNotification notification)
        {
            Proxy.Send(notification);
        }

        #region Helpers
        protected void DiscardUpdateContext(Guid contextId)
        {
            Dispatcher.DiscardUpdate(contextId);
        }

        protected Update GetUpdate(Guid contextId)
        {
            return Dispatcher.GetUpdate(contextId);
        }

        private void QueueScopes(IEnumerable<UpdateScope> scopes)
        {
            // Scopes that arrive after disposal are dropped.
            if (Disposed)
            {
                return;
            }

            try
            {
                Dispatcher.QueueProcessing(scopes);
            }
            catch (InvalidOperationException ex)
            {
                Logger.Instance.WriteError("Error while processing manifest. See next entry.");
                Logger.Instance.WriteError(ex);
            }
        }
        #endregion
    }
}
