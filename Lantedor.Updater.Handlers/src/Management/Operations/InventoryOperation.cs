/*
 * Sends an InventoryRequest carrying a Manifest to a remote updater service and waits for the
 * matching InventoryResponse. Callers set Manifest, EndInventoryRequestCallback and AsyncState,
 * then call StartAsyncOperation. That method creates an InventoryTransaction, arms its timeout,
 * serializes and sends the request, and returns the transaction's AsyncResult. HandleMessage then
 * takes ping notifications to restart the timeout, and takes the first response whose RequestId
 * matches, storing it and completing the transaction. If sending fails, the result is completed on
 * a pool thread with a made-up Disconnected response.
 */
using System;
using System.Threading;
using Lantedor.Updater.Handlers.Management.Transactions;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Management.Operations
{
    internal sealed class InventoryOperation : AsynchronousOperation
    {
        private readonly Host m_host;
        public object AsyncState { get; set; }
        public AsyncCallback EndInventoryRequestCallback { get; set; }
        public Manifest Manifest { get; set; }

        public InventoryOperation(Host host, IEndpoint endpoint)
            : base(endpoint)
        {
            m_host = host;
        }

        /// <summary>
        /// Checks run in order: request pending, not yet answered, ping, response type, request id.
        /// It returns true only for a ping it acted on or a matching response. Any later response
        /// is refused because one was already received.
        /// </summary>
        public override bool HandleMessage(Shared.Messaging.Service.MobileSharpMessage message)
        {
            if (!IsTransactionPending)
            {
                Logger.Instance.WriteWarning(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Message {2} received but no transaction has been initiated.", m_host.Type, m_host.Name,message.GetType().Name));
                return false;
            }

            if (IsResponseReceived)
            {
                Logger.Instance.WriteWarning(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Message {2} received but the response has already been received.", m_host.Type, m_host.Name, message.GetType().Name));
                return false;
            }

            var updatePingNotification = message as UpdatePingNotification;

            // Pings are handled before id matching, so any ping restarts the timeout of the
            // pending request.
            if (updatePingNotification != null)
            {
                return ProcessUpdatePingNotification(updatePingNotification);
            }

            var inventoryResponse = message as InventoryResponse;
            if (inventoryResponse == null)
            {
                Logger.Instance.WriteWarning(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Message {2} received is not an inventory response.", m_host.Type, m_host.Name, message.GetType().Name));
                return false;
            }

            // For example, with pending Id 12 and a response carrying 11, the response is logged
            // and refused; the transaction stays pending and its timer keeps running.
            if (!IsExpectedResponseToRequest(inventoryResponse))
            {
                Logger.Instance.WriteWarning(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Inventory response received has an incorrect id ({2} instead of {3}).", m_host.Type, m_host.Name, inventoryResponse.RequestId, ((MobileSharpRequest)Transaction.Request).Id));
                return false;
            }

            Logger.Instance.WriteInfo(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Inventory response received from the remote Updater Service.", m_host.Type, m_host.Name));

            // The response is stored before completion, so Response and InventoryTransaction.Files
            // are already set when waiters and the callback run.
            SaveResponse(inventoryResponse);
            CompleteTransaction();

            return true;
        }

        public override AsyncResult StartAsyncOperation()
        {
            // The callback and state come from the properties, so they must be set before this
            // call.
            var inventoryRequestAsyncResult = new AsyncResult(EndInventoryRequestCallback, AsyncState);
            var request = BuildInventoryRequest(Manifest);

            Transaction = new InventoryTransaction
                {
                    Request = request,
                    AsyncResult = inventoryRequestAsyncResult
                };

            Logger.Instance.WriteInfo(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Sending the Inventory request to the remote Updater Service at address {2}.", m_host.Type, m_host.Name, Endpoint.RemoteIpEndPoint));
            // The timer is armed before sending. A very fast response then stops the timer instead
            // of being followed by a new arming.
            Transaction.Initiate();

            try
            {
                var messageSerializer = new Shared.Messaging.Serialization.MessageSerializer<MobileSharpMessage>(request);
                Endpoint.SendData(messageSerializer.Bytes);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.ServerOperation, string.Format("[{0} {1}] Unable to send the Inventory request to the remote Updater Service ({2}): {3}", m_host.Type, m_host.Name, Endpoint.RemoteIpEndPoint, e.Message));
                // Completion is moved to a pool thread, so the callback does not run inside this
                // call on the caller's thread. The stored response reports Succeeded false with
                // Failure Disconnected.
                Action abortRequest = () =>
                {
                    Transaction.Response = BuildDisconnectedInventoryResponse(request);
                    inventoryRequestAsyncResult.Complete();
                };
                ThreadPool.QueueUserWorkItem(_ => abortRequest());
            }

            return Transaction.AsyncResult;
        }

        private static InventoryResponse BuildDisconnectedInventoryResponse(Shared.Messaging.UpdaterMessage request)
        {
            return new InventoryResponse
                {
                    RequestId = request.Id,
                    Succeeded = false,
                    Failure = Shared.Enumerations.Failure.Disconnected
                };
        }

        private static InventoryRequest BuildInventoryRequest(Manifest manifest)
        {
            return new InventoryRequest
                {
                    Manifest = manifest
                };
        }
    }
}
