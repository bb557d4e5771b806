/*
 * Answers an inventory request by running a local inventory against the request's manifest and
 * sending back an inventory response with the resulting files and outcome. Execute keeps the ping
 * running for the whole inventory and stops it in a finally block, even when the inventory throws.
 * The request id is kept in a field so that a disconnection arriving later can still be answered
 * as a failure for the same request.
 */
namespace Lantedor.Updater.Handlers.Management.Requests
{
    using System;
    using System.Linq;
    using Lantedor.Updater.Handlers.Helpers;
    using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Shared.Messaging;
    using Lantedor.Updater.Shared.Messaging.Service;

    internal sealed class InventoryRequestProcessor : RequestProcessor
    {
        #region Fields
        /// <summary>
        /// Id of the request last passed to Execute; HandleApplicationDisconnection reuses it to
        /// tag its failure response.
        /// </summary>
        private Guid m_requestId;
        #endregion

        #region Constructors
        public InventoryRequestProcessor(RequestProcessorContext context)
            : base(context)
        {
        }
        #endregion

        #region RequestProcessor Members

        public override void Execute(MobileSharpRequest request)
        {
            var inventoryRequest = request as InventoryRequest;

            if (inventoryRequest == null)
            {
                throw new ArgumentException("InventoryRequest was expected.");
            }

            m_requestId = inventoryRequest.Id;

            StartPing();

            Logger.Instance.WriteDebug(TraceSourceType.Management, String.Format(
                "Starting inventory for {0} {1} targeted at {2} {3}.",
                inventoryRequest.Manifest.Metadata.UpdateType,
                inventoryRequest.Manifest.Metadata.PackageName,
                inventoryRequest.Manifest.Metadata.ApplicationType,
                inventoryRequest.Manifest.Metadata.ApplicationVersion));

            try
            {
                var localInventory = new LocalInventory(Context.MobileSharpHost, Context.UpdaterServiceDownloadManager);

                // First() throws InvalidOperationException if DoInventory yields no result, and
                // only the first result is used even if more are returned.
                var inventoryResult = localInventory.DoInventory(inventoryRequest.Manifest).First();
                inventoryResult.LogInventoryResults();
                // Failed inventories are not cached, so the synchronization processor, which reads
                // outdated files from the same cache, only sees successful results.
                if (inventoryResult.Succeeded)
                {
                    Context.InventoryCache.SaveInventoryResult(inventoryRequest.Manifest, inventoryResult);
                }

                var inventoryResponse = new InventoryResponse
                {
                    Endpoint = request.Endpoint,
                    Files = inventoryResult.Files,
                    RequestId = request.Id,
                    Succeeded = inventoryResult.Succeeded,
                    Failure = inventoryResult.Failure
                };

                SendMessageAndCompleteRequest(inventoryResponse);

                Logger.Instance.WriteDebug(TraceSourceType.Management, String.Format(
                    "Inventory for {0} {1} targeted at {2} {3} is completed.",
                    inventoryRequest.Manifest.Metadata.UpdateType,
                    inventoryRequest.Manifest.Metadata.PackageName,
                    inventoryRequest.Manifest.Metadata.ApplicationType,
                    inventoryRequest.Manifest.Metadata.ApplicationVersion));
            }
            finally
            {
                StopPing();
            }
        }

        public override void HandleApplicationDisconnection()
        {
            // Built without an endpoint, unlike the response in Execute; it reports the stored
            // request as failed because the application disconnected.
            var response = new InventoryResponse();
            response.RequestId = m_requestId;
            response.Succeeded = false;
            response.Failure = Failure.ApplicationDisconnected;

            SendMessageAndCompleteRequest(response);
        }
        #endregion
    }
}
