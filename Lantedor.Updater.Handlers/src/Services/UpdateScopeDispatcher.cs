using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lantedor.Updater.Handlers.Management.Manifests;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater.Handlers.Services
{
    internal sealed class UpdateScopeDispatcher : IDisposable
    {
        private const int MaximumScopesInQueue = 20;
        private readonly ManualResetEvent m_canProcessNextScopeEvent = new ManualResetEvent(true);
        private readonly Thread m_dispatchingThread;
        private readonly HostHandlerContext m_hostHandlerContext;
        private readonly ManualResetEvent m_isEnabledEvent = new ManualResetEvent(true);
        
        private readonly ManualResetEvent m_newPendingUpdatesEvent = new ManualResetEvent(false);
        private readonly ProviderDownloadManager m_providerDownloadManager;
        private readonly LinkedList<UpdateScope> m_scopes;
        private readonly UpdateStore m_updateStore;
        private bool m_disposed;

        public event EventHandler<UpdateReadyEventArgs> UpdateReady;

        public UpdateScopeDispatcher(HostHandlerContext hostHandlerContext)
        {
            m_hostHandlerContext = hostHandlerContext;
            m_providerDownloadManager = new ProviderDownloadManager(m_hostHandlerContext.ProviderProxy);
            m_scopes = new LinkedList<UpdateScope>();
            m_updateStore = new UpdateStore();

            m_dispatchingThread = new Thread(UpdateScopesProcessingWorkItem)
            {
                Name = "Update Scopes Dispatching thread",
                IsBackground = true
            };
            m_dispatchingThread.Start();

            // Dispatch is disabled by default on startup 
            m_isEnabledEvent.Reset();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;

            if (!disposing)
                return;

            m_providerDownloadManager.Dispose();

            // We set this event to prevent the WaitHandle.WaitAll on this
            // event inside WaitForNextUpdateScope to block forever if no other
            // events are signaled afterwards.
            m_newPendingUpdatesEvent.Set();
            m_canProcessNextScopeEvent.Set();

            m_newPendingUpdatesEvent.Close();
            m_canProcessNextScopeEvent.Close();

            m_isEnabledEvent.Set();
            m_isEnabledEvent.Close();

            // We don't join for too long because we don't want to slow down the
            // deregistration process. If it abnormally takes too long to complete,
            // it leaves a big chance for a deadlock to occur with the auto-management.
            m_dispatchingThread.Join(TimeSpan.FromSeconds(1));
        }

        public void ClearUpdates()
        {
            // Since we need to atomically update the store and process query 
            // results based on that store, we need to lock it.
            lock (m_updateStore)
            {
                m_updateStore.Clear();
            }
        }

        public void DisableProcessing()
        {
            if (m_isEnabledEvent.WaitOne(0) == false)
                return;

            m_isEnabledEvent.Reset();
            Logger.Instance.WriteDebug(TraceSourceType.SoftwarePackagingService, "Dispatcher has been disabled: no update will be processed.");
        }

        public void DiscardUpdate(Guid updateId)
        {
            // Since we need to atomically update the store and process query 
            // results based on that store, we need to lock it.
            lock (m_updateStore)
            {
                m_updateStore.Discard(updateId);
            }
        }

        public void EnableProcessing()
        {
            m_isEnabledEvent.Set();
            Logger.Instance.WriteDebug(TraceSourceType.SoftwarePackagingService, "Dispatcher has been enabled: updates will be processed.");
        }

        public Update GetUpdate(Guid updateId)
        {
            // Since we need to atomically update the store and process query 
            // results based on that store, we need to lock it.
            lock (m_updateStore)
            {
                return m_updateStore.GetUpdateByContextId(updateId);
            }
        }

        public IEnumerable<Update> GetUpdates()
        {
            // Since we need to atomically update the store and process query
            // results base on that store, we need to lock it.
            lock (m_updateStore)
            {
                return m_updateStore.Updates;
            }
        }

        // NOTE: The scopes are expected to be ordered by ApplicationType,
        // have the same UpdateType and Versions property is a singleton collection.
        public void QueueProcessing(IEnumerable<UpdateScope> scopes)
        {
            // Since we need to atomically update the scopes and process queue 
            // results base on those scopes, we need to lock them.
            lock (m_scopes)
            {
                foreach (UpdateScope scope in scopes)
                {
                    AddOrMerge(scope);
                    // Avoid excessive memory usage if the dispatcher is blocked.
                    // When the newly added scope was not merged, the element that was
                    // in first position when the dispatcher was blocked must not be truncated.
                    // It is unique thanks to the guaranteed ordering of the scopes collection.
                    if (m_scopes.Count > MaximumScopesInQueue)
                        m_scopes.RemoveFirst();
                }
            }

            m_newPendingUpdatesEvent.Set();
        }

        public void WaitForDispatchToBeDisabled()
        {
            DisableProcessing();
            // This blocks until the current task finished to 
            // assert the dispatch is really disabled when the call returns.
            m_canProcessNextScopeEvent.WaitOne();
        }

        private static void LogEndOfProcess(UpdateScope updateScope)
        {
            if (updateScope == null)
            {
                Logger.Instance.WriteInfo(TraceSourceType.SoftwarePackagingService, "--> Updates have been processed.");
                return;
            }

            Logger.Instance.WriteInfo(TraceSourceType.SoftwarePackagingService, string.Concat("--> ", updateScope.UpdateType," for ", updateScope.ApplicationType, " have been processed."));
        }

        private void AddOrMerge(UpdateScope updateScope)
        {
            UpdateScope queuedScope = m_scopes.FirstOrDefault(s => s.ApplicationType == updateScope.ApplicationType &&
                                                                   s.UpdateType == updateScope.UpdateType);

            // Logging code is intentionnaly duplicated in the ifs to minimize the computation duration of strings object.

            if (queuedScope == null)
            {
                m_scopes.AddLast(updateScope);
                Logger.Instance.WriteInfo(TraceSourceType.SoftwarePackagingService, updateScope.UpdateType + " for " + updateScope.ApplicationType + " " + string.Join(", ", updateScope.Versions.ToArray()) + " has been queued [" + m_scopes.Count + " updates pending].");
            }
            else
            {
                Logger.Instance.WriteInfo(TraceSourceType.SoftwarePackagingService, updateScope.UpdateType + " for " + updateScope.ApplicationType + " " + string.Join(", ", updateScope.Versions.ToArray()) + " has been merged [" + m_scopes.Count + " updates pending].");
                queuedScope.MergeAndRemove(updateScope);
            }
        }

        private void EndProcessCallback(IAsyncResult asyncResult)
        {
            UpdateScope updateScope = null;

            try
            {
                if (m_disposed)
                    return;

                var state = asyncResult.AsyncState as ManifestProcessAsyncState;

                if (state == null)
                    return;

                updateScope = state.UpdateScope;

                try
                {
                    var result = state.Processor.EndProcess(asyncResult);
                    QueueNewUpdateReady(result);
                }
                catch (ObjectDisposedException)
                {
                    // Dispatcher already deregistered. The pending asynchronous operation finished
                    // after Dispose() could be called and thus the updateScheduleChecker got disposed. 
                }
                finally
                {
                    state.Processor.Dispose();
                }
            }
            finally
            {
                LogEndOfProcess(updateScope);

                try
                {
                    m_canProcessNextScopeEvent.Set();
                }
                catch (ObjectDisposedException)
                {
                    // Dispatcher already deregistered: the event has been closed.
                }
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private UpdateScope GetNextScope()
        {
            UpdateScope nextScope;

            // Since we need to atomically update the scopes and process queue 
            // results base on those scopes, we need to lock them.
            lock (m_scopes)
            {
                if (m_scopes.Count == 0)
                    return null;

                // Since we use ManualResetEvent, the only way to guarantee there will be not more than
                // one running item at a time is to reset this event.
                m_canProcessNextScopeEvent.Reset();

                nextScope = m_scopes.First();
                m_scopes.RemoveFirst();
            }

            return nextScope;
        }

        private UpdateScope GetOrWaitForNextUpdateScope()
        {
            if (IsNextUpdateScopeAvailable())
            {
                WaitForProcessing();
            }
            else
            {
                // Prevents a spin lock on WaitForNextUpdateScope.
                // This must be done before waiting because otherwise
                // it could be reset after an event has been signalled,
                // which would prevent the dispatching to continue.
                m_newPendingUpdatesEvent.Reset();

                WaitForNextUpdateScope();
            }
            return m_disposed ? null : GetNextScope();
        }

        private bool IsNextUpdateScopeAvailable()
        {
            bool value;

            // Since we need to atomically update the scopes and process queue 
            // results base on those scopes, we need to lock them.
            lock (m_scopes)
            {
                value = m_scopes.Count != 0;
            }
            return value;
        }

        private void QueueNewUpdateReady(ManifestProcessResult manifestProcessingResult)
        {
            // Since we need to atomically update the store and process query 
            // results based on that store, we need to lock it.
            lock (m_updateStore)
            {
                IList<Host> hosts = manifestProcessingResult.GetHostsReadyToBeUpdated();

                if (hosts.Count == 0)
                    return;

                var update = Update.New(manifestProcessingResult.UpdateScope, hosts);
                m_updateStore.SaveUpdate(update);
                RaiseUpdateReady(update);
            }
        }

        private void RaiseUpdateReady(Update update)
        {
            EventHandler<UpdateReadyEventArgs> handler = UpdateReady;
            if (handler != null)
                handler(this, new UpdateReadyEventArgs(update));
        }

        private void UpdateScopesProcessingWorkItem()
        {
            var manifestProcessorFactory = new ManifestProcessorFactory(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);

            while (!m_disposed)
            {
                UpdateScope updateScope = GetOrWaitForNextUpdateScope();

                if (updateScope == null)
                    continue;

                Logger.Instance.WriteInfo(TraceSourceType.SoftwarePackagingService,
                                          "--> Processing updates for " + updateScope.UpdateType +
                                          " of " + updateScope.ApplicationType + " " + string.Join(", ", updateScope.Versions.ToArray()) +
                                          " [" + m_scopes.Count + " remaining].");

                // NOTE:
                // An instance of ManifestProcessor must not to be shared
                // between multiple threads, to avoid concurrent accesses
                // to shared resources that might fail or provide wrong
                // results.
                //
                // Instances of ManifestProcessor must exist only for the
                // duration of one particular method call (call of
                // BeginProcess()).
                IManifestProcessor processor = manifestProcessorFactory.GetUpdateScopeProcessor(updateScope);

                var asyncState = new ManifestProcessAsyncState
                    {
                        UpdateScope = updateScope,
                        Processor = processor,
                    };
                
                processor.BeginProcess(updateScope, EndProcessCallback, asyncState);
            }
        }

        private void WaitForNextUpdateScope()
        {
            WaitHandle.WaitAll(new WaitHandle[]
                {
                    m_newPendingUpdatesEvent,
                    m_canProcessNextScopeEvent,
                    m_isEnabledEvent
                });
        }

        private void WaitForProcessing()
        {
            WaitHandle.WaitAll(new WaitHandle[]
                {
                    m_canProcessNextScopeEvent,
                    m_isEnabledEvent
                });
        }
    }
}
