/*
 * Runs the inventory of a scope's manifest on several remote updater services at once (one
 * RemoteInventory each, for the hosts the scope has a manifest for) and gathers their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    internal sealed class RemoteInventoryManager : IDisposable
    {
        private readonly IProxy m_providerProxy;
        private InventoryResults m_results;

        public RemoteInventoryManager(IProxy providerProxy)
        {
            m_providerProxy = providerProxy;
        }

        public IAsyncResult BeginInventory(IList<RemoteUpdaterService> updaterServices, UpdateScope updateScope, AsyncCallback callback, object state)
        {
            var asyncResult = new AsyncResult(callback, state);
            var results = new InventoryResults();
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
                var remote = new RemoteInventory(updaterService.Host);
                remote.BeginSend(updaterService, updateScope.GetManifest(updaterService.Host), ar =>
                {
                    var result = remote.EndSend(ar);
                    lock (results)
                    {
                        results.AddResults(result);
                        if (--remaining > 0)
                        {
                            return;
                        }
                    }

                    asyncResult.Complete();
                }, null);
            }

            return asyncResult;
        }

        public InventoryResults EndInventory(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
            return m_results;
        }

        public void Dispose()
        {
        }
    }
}
