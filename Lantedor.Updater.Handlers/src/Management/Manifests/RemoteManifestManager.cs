/*
 * Sends a scope's manifest to several remote updater services at once (for the hosts the scope has
 * a manifest for) and gathers their results: RemoteInventoryManager, RemoteSynchronizationManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Management.Manifests
{
    internal abstract class RemoteManifestManager<TResult, TResults> : IDisposable where TResults : new()
    {
        private readonly Action<TResults, TResult> m_addResult;
        private TResults m_results;

        protected RemoteManifestManager(Action<TResults, TResult> addResult)
        {
            m_addResult = addResult;
        }

        protected IAsyncResult BeginSendAll(IList<RemoteUpdaterService> updaterServices, UpdateScope updateScope, AsyncCallback callback, object state)
        {
            var asyncResult = new AsyncResult(callback, state);
            var results = new TResults();
            m_results = results;

            var pending = updaterServices.Where(s => updateScope.GetManifest(s.Host) != null).ToList();
            var remaining = pending.Count;
            if (remaining == 0)
            {
                asyncResult.Complete();
                return asyncResult;
            }

            foreach (var updaterService in pending)
            {
                Send(updaterService, updateScope.GetManifest(updaterService.Host), result =>
                {
                    lock (results)
                    {
                        m_addResult(results, result);
                        if (--remaining > 0)
                        {
                            return;
                        }
                    }

                    asyncResult.Complete();
                });
            }

            return asyncResult;
        }

        protected TResults EndSendAll(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
            return m_results;
        }

        /// <summary>Sends the request for one updater service; received is called with its result.</summary>
        protected abstract void Send(RemoteUpdaterService updaterService, Manifest manifest, Action<TResult> received);

        public void Dispose()
        {
        }
    }
}
