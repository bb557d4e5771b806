/*
 * Sends update and rollback requests to remote updater services for a batch of target hosts, then
 * blocks the caller until each connected host has answered. Each batch call first refuses to start
 * while an earlier batch still has requests in its lists. It then takes the connected services
 * from the pairing service, marks targets whose host is not among them as disconnected failures,
 * and sends one request per connected service. The completion callbacks record each host's result
 * into the shared UpdateResult under one lock, then remove and dispose the finished request. The
 * callback that empties the list signals the waiting caller, and successes from still-connected
 * hosts are reported to the application service client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Updaters
{
    /// <summary>
    ///     Allows to remotely update a set of applications.
    /// </summary>
    internal sealed class RemoteApplicationUpdater : IUpdater
    {
        /// <summary>
        /// Update requests still waiting for their result. While sending, entry i belongs to the
        /// i-th connected service, and a non-empty list makes the next batch call throw.
        /// </summary>
        private readonly List<RemoteUpdate> m_remoteUpdateRequests;
        /// <summary>
        /// Guards both request lists and the writes to m_updateResult, which the calling thread and
        /// the completion callbacks share.
        /// </summary>
        private readonly object m_requestProcessingSyncRoot = new object();
        /// <summary>
        /// Rollback requests still waiting for their result, with the same index pairing and
        /// pending-batch rule as the update list.
        /// </summary>
        private readonly List<RemoteRollback> m_rollbackRequests;
        private readonly ApplicationServiceClient m_applicationServiceClient;
        private readonly PairingService m_pairingService;
        private readonly IProxy m_proxy;
        /// <summary>
        /// Wait handle of the running batch. The callback that empties its request list completes
        /// it, which releases the caller blocked in Update or Rollback.
        /// </summary>
        private AsyncResult m_currentAsyncOperation;
        private bool m_disposed;
        /// <summary>
        /// Result of the current batch. It is replaced at the start of every Update or Rollback
        /// call, filled per target by the callbacks, and still readable after the call returns.
        /// </summary>
        private UpdateResult m_updateResult;

        /// <summary>
        ///     Initializes a new instance of the <see cref="RemoteApplicationUpdater" /> class.
        /// </summary>
        /// <param name="applicationServiceClient"></param>
        /// <param name="proxy"></param>
        /// <param name="pairingService"></param>
        public RemoteApplicationUpdater(ApplicationServiceClient applicationServiceClient, IProxy proxy, PairingService pairingService)
        {
            m_applicationServiceClient = applicationServiceClient;
            m_proxy = proxy;
            m_pairingService = pairingService;
            m_remoteUpdateRequests = new List<RemoteUpdate>();
            m_rollbackRequests = new List<RemoteRollback>();
        }

        #region IUpdater Members

        public bool IsLocalUpgradeOngoing
        {
            // No local upgrade is tracked by this updater, so this always reports false.
            get { return false; }
        }

        /// <summary>
        ///     Cleans up.
        /// </summary>
        public void Dispose()
        {
            // Disposes every request still held in either list and empties both lists.
            Dispose(true);
        }

        public void FindExistingUpgrade()
        {
        }

        /// <summary>
        ///     This method is executed when a package file is found in the cache folder of the
        ///     service at startup. Ensures that we can find the target application for the package.
        /// </summary>
        /// <param name="application"></param>
        public void HandleApplicationReconnection(Application application)
        {
        }

        /// <summary>
        ///     Rolls back a set of target applications.
        /// </summary>
        /// <param name="targets"></param>
        /// <returns></returns>
        public UpdateResult Rollback(IList<TargetContext> targets)
        {
            // Throws InvalidOperationException while an earlier batch still holds requests. This
            // ensures the new request list starts empty, so its indexes line up with the connected
            // services below.
            CheckForPendingRequests();
            m_updateResult = new UpdateResult {Targets = targets};

            IList<RemoteUpdaterService> connectedClients = m_pairingService.GetConnectedSharps();

            // Checking the list of intended receipt targets
            var listOfConnectedTargets = (connectedClients.Where(ep => targets.Any(t => t.Host.Equals(ep.Host))))
                .ToList();

            // Example: targets on hosts A, B and C with only A and C connected leave two services,
            // and 2 < 3. B is then marked as a disconnected failure and gets a Failed notification
            // for its latest installed package, while A and C receive requests.
            if (listOfConnectedTargets.Count < targets.Count())
            {
                //One or more targets are disconnected. Sending Notificationcenter notification and logging.
                var connectedClientInformations = (from ep in listOfConnectedTargets
                    select ep.Host)
                    .ToList();

                var wantedTargets = targets.Where(ci => !connectedClientInformations.Contains(ci.Host)).ToList();

                foreach (var target in wantedTargets)
                {
                    Logger.Instance.WriteInfo(TraceSourceType.RemoteUpdater,
                        string.Format("[{0} {1}] Host is disconnected.", target.Host.Type, target.Host.Name));
                    target.Result = Result.BuildDisconnectedFailure();
                    SendNotification(target.Host, target.Application.LatestPackageInstalled, Status.Failed, target.Result.Failure);
                }
            }

            // With no connected service, no callback would ever complete the wait handle, so the
            // result is returned without waiting.
            if (listOfConnectedTargets.Count == 0)
            {
                return m_updateResult;
            }

            // The AsyncResult is disposed once the wait ends, but the field keeps referring to it
            // until the next batch replaces it.
            using (m_currentAsyncOperation = new AsyncResult(null, null))
            {
                // All requests are added before any is sent, so the pending count cannot reach
                // zero while later requests are still unsent. Holding the lock makes callbacks on
                // other threads wait until the sending loop ends, keeping index i aligned with the
                // list.
                lock (m_requestProcessingSyncRoot)
                {
                    foreach (var endPoint in listOfConnectedTargets)
                    {
                        m_rollbackRequests.Add(new RemoteRollback(endPoint));
                    }

                    for (int i = 0; i < listOfConnectedTargets.Count; i++)
                    {
                        var sharp = listOfConnectedTargets[i];
                        // First picks the first target whose host equals this service's host, and
                        // that target is the one whose result the callback records.
                        var ctx = targets.First(c => c.Host.Equals(sharp.Host));
                        RemoteRollback request = m_rollbackRequests[i];
                        var state = new SharpRollbackAsyncState
                        {                
                            Request = request,
                            TargetContext = ctx,
                            RemoteUpdaterService = listOfConnectedTargets[i],
                            ManifestMetadata = ctx.Application.LatestPackageInstalled
                        };
                        // EndSendRollbackCallback gets this state back through the IAsyncResult,
                        // which tells it which request, target and service answered.
                        request.BeginSend(ctx, EndSendRollbackCallback, state);
                        Logger.Instance.WriteDebug(TraceSourceType.RemoteUpdater, string.Format("[{0} {1}] Rollback request has been sent.", sharp.Host.Type, sharp.Host.Name));
                    }
                }

                // Blocks until the callback that removes the last pending rollback request calls
                // Complete.
                m_currentAsyncOperation.AsyncWaitHandle.WaitOne();
            }

            // Note: We decided not to cleanup at this point so that logging can be continued 
            // after the completion of the operation. For example, to view a log screen after a
            // while (not immediately) from a UI associated to a UpdaterAgent instance.

            return m_updateResult;
        }

        public Result Update(TargetContext target, object state = null)
        {
             // Wraps the single target in a one-item batch with no Update object, then reads that
             // target's entry back from the batch result.
             var res = Update(null, new List<TargetContext> {target}, state);
            return res.GetResult(target);
        }

        public UpdateResult Update(Update update, IList<TargetContext> targets, object state = null)
        {


            CheckForPendingRequests();
            // The Update object is only stored on the result. Each target's request is built from
            // its TargetContext alone.
            m_updateResult = new UpdateResult { Targets = targets, Update = update};

            IList<RemoteUpdaterService> connectedClients = m_pairingService.GetConnectedSharps();

            // Checking the list of intended receipt targets
            var listOfConnectedTargets = (connectedClients.Where(ep => targets.Select(context => context.Host).Contains(ep.Host))).ToList();

            // Unlike Rollback, disconnected targets here get only a disconnected failure result
            // and a log entry. No status notification is sent for them.
            if (listOfConnectedTargets.Count < targets.Count())
            {
                //One or more targets are disconnected
                var connectedClientInformations = listOfConnectedTargets.Select(ep => ep.Host).ToList();

                var wantedTargets = targets.Where(ci => !connectedClientInformations.Contains(ci.Host)).ToList();

                foreach (var target in wantedTargets)
                {
                    Logger.Instance.WriteInfo(TraceSourceType.RemoteUpdater,
                        string.Format("[{0} {1}] Updater service is NOT connected. No update possible.", target.Host.Type, target.Host.Name));

                    target.Result = Result.BuildDisconnectedFailure();
                }
            }

            if (listOfConnectedTargets.Count == 0)
            {
                return m_updateResult;
            }

            // The caller's state becomes the AsyncState of the batch wait handle. Each request's
            // own callback state is a SharpUpdateAsyncState instead.
            using (m_currentAsyncOperation = new AsyncResult(null, state))
            {
                lock (m_requestProcessingSyncRoot)
                {
                    // Every request is created before the first one is sent, so the pending count
                    // stays above zero until all of them have answered.
                    foreach (RemoteUpdaterService endPoint in listOfConnectedTargets)
                    {
                        m_remoteUpdateRequests.Add(new RemoteUpdate(endPoint));
                    }

                    for (int i = 0; i < listOfConnectedTargets.Count; i++)
                    {
                        RemoteUpdaterService remoteUpdaterService = listOfConnectedTargets[i];
                        RemoteUpdate request = m_remoteUpdateRequests[i];
                        var ctx = targets.First(c => c.Host.Equals(remoteUpdaterService.Host));
                        var asyncState = new SharpUpdateAsyncState{Request = request,TargetContext = ctx,RemoteUpdaterService = listOfConnectedTargets[i]};
                        request.BeginSend(ctx, EndSendUpdateCallback, asyncState);
                    }
                }

                // Blocks until the callback that removes the last pending update request calls
                // Complete.
                m_currentAsyncOperation.AsyncWaitHandle.WaitOne();
            }

            // Note: We decided not to cleanup at this point so that logging can be continued 
            // after the completion of the operation. For example, to view a log screen after a
            // while (not immediately) from a UI associated to a UpdaterAgent instance.

            return m_updateResult;
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            // The flag is set before the disposing check, so a second call returns at once,
            // whichever argument the first call had.
            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            foreach (RemoteUpdate request in m_remoteUpdateRequests)
            {
                request.Dispose();
            }

            foreach (RemoteRollback request in m_rollbackRequests)
            {
                request.Dispose();
            }

            // Emptying both lists also lets CheckForPendingRequests pass on a later call.
            m_remoteUpdateRequests.Clear();
            m_rollbackRequests.Clear();
        }

        public Result Rollback(TargetContext target)
        {
            // Same single-target wrapper as Update(TargetContext), returning the result recorded
            // for that target.
            UpdateResult result = Rollback(new List<TargetContext> { target });
            return result.GetResult(target);
        }
        #endregion

        /// <summary>
        ///     Checks for requests that have not yet been completed.
        /// </summary>
        private void CheckForPendingRequests()
        {
            // Both lists are read under the same lock the callbacks use when they remove finished
            // requests.
            lock (m_requestProcessingSyncRoot)
            {
                if (m_remoteUpdateRequests.Count > 0 || m_rollbackRequests.Count > 0)
                {
                    throw new InvalidOperationException("A previous batch of requests has not been completed yet.");
                }
            }
        }

        private void EndSendRollbackCallback(IAsyncResult asyncResult)
        {

            // Throws if the state is not a SharpRollbackAsyncState, because the request, target
            // and service are all read from it.
            var state = asyncResult.AsyncState as SharpRollbackAsyncState;
            if (state == null)
            {
                throw new ArgumentException("asyncResult.AsyncState");
            }
                try
                {
                    Result result = null;
                    // An exception from EndSend is only logged. The result then stays null and
                    // becomes a disconnected failure below, so the request is still removed and
                    // the batch can still complete.
                    try
                    {
                        result = state.Request.EndSend(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError(ex.Message);
                    }

                    if (result == null)
                    {
                        result = Result.BuildDisconnectedFailure();
                    }

                    string resultMessage = result.Succeeded ? "Success" : string.Format("Error [{0}]", result.Failure);
                    Host sharpHostInformation = state.RemoteUpdaterService.Host;
                    Logger.Instance.WriteInfo(TraceSourceType.RemoteUpdater, string.Format("[{0} {1}] Received the result of the update uninstallation: {2}", sharpHostInformation.Type,sharpHostInformation.Name,resultMessage));

                    // Connectivity is reported only when the rollback succeeded and the service is
                    // still connected. A failure sends no connectivity update here.
                    if (result.Succeeded && state.RemoteUpdaterService.IsConnected)
                    {
                        m_applicationServiceClient.NotifyHostConnectivity(state.RemoteUpdaterService.Host, true);
                    }

                    bool completed;

                    lock (m_requestProcessingSyncRoot)
                    {
                        // The result is recorded before the pending count is checked, so a caller
                        // released by Complete sees every answered target's outcome.
                        m_updateResult.SetResult(state.TargetContext, result);

                        // The Contains check keeps a request that is no longer listed, for example
                        // after Dispose cleared the lists, from being disposed again here.
                        if (m_rollbackRequests.Contains(state.Request))
                        {
                            m_rollbackRequests.Remove(state.Request);
                            state.Request.Dispose();
                        }

                        // Example: with two rollback requests pending, the first callback leaves
                        // one and logs No. The second leaves zero, logs Yes and completes the
                        // wait.
                        completed = m_rollbackRequests.Count == 0;
                        Logger.Instance.WriteDebug(TraceSourceType.RemoteUpdater, string.Format("Has uninstallation been completed ? {0}", completed ? "Yes" : "No"));
                    }

                    if (completed)
                    {
                        // Notify the user that the operation has finished after all the requests have been fulfilled.
                        m_currentAsyncOperation.Complete();
                    }
                }
                finally
                {
                    ((IDisposable)asyncResult).Dispose();
                }
            }
  

        private void EndSendUpdateCallback(IAsyncResult asyncResult)
        {

            // Throws if the state is not a SharpUpdateAsyncState, because the request, target and
            // service are all read from it.
            var state = asyncResult.AsyncState as SharpUpdateAsyncState;
            if (state == null)
            {
                throw new ArgumentException("asyncResult.AsyncState");
            }

            try
            {

                Result result = null;
                try
                {
                    // An exception from EndSend is only logged, and the null result becomes a
                    // disconnected failure, so this request still counts as answered.
                    result = state.Request.EndSend(asyncResult);
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteError(ex.Message);
                }

                if (result == null)
                {
                    result = Result.BuildDisconnectedFailure();
                }

                string resultMessage = result.Succeeded ? "Success" : string.Format("Error [{0}]", result.Failure);
                Host sharpHostInformation = state.RemoteUpdaterService.Host;
                Logger.Instance.WriteInfo(TraceSourceType.RemoteUpdater, string.Format("[{0} {1}] Received the result of the update installation: {2}", sharpHostInformation.Type, sharpHostInformation.Name, resultMessage));

                // For these two failures a notification is sent with PackageMetadataIsInvalid as
                // its success status. SendNotification uses that status only when result.Succeeded
                // is true and sends Failed otherwise, always passing result.Failure along.
                if (result.Failure == Failure.PackageIntegrityCheckFailed || result.Failure == Failure.GeneralFailure)
                {
                    SendNotification(state.RemoteUpdaterService.Host, state.TargetContext.Manifest.Metadata, result, Status.PackageMetadataIsInvalid);
                }


                if (result.Succeeded && state.RemoteUpdaterService.IsConnected)
                {
                    m_applicationServiceClient.NotifyHostConnectivity(state.RemoteUpdaterService.Host, true);
                }

                bool completed;

                lock (m_requestProcessingSyncRoot)
                {
                    // Recorded under the lock so that a concurrent callback cannot see a count
                    // that has dropped before this target's result is stored.
                    m_updateResult.SetResult(state.TargetContext, result);

                    if (m_remoteUpdateRequests.Contains(state.Request))
                    {
                        m_remoteUpdateRequests.Remove(state.Request);
                        state.Request.Dispose();
                    }

                    // Example: with three update requests, the third callback to run brings the
                    // count to zero, logs Yes and releases the blocked Update call.
                    completed = m_remoteUpdateRequests.Count == 0;
                    Logger.Instance.WriteDebug(TraceSourceType.RemoteUpdater, string.Format("Has installation been completed ? {0}", completed ? "Yes" : "No"));
                }

                if (completed)
                {
                    // Notify the user that the operation has finished after all the requests have been fulfilled.
                    m_currentAsyncOperation.Complete();
                }
            }
            catch (Exception ex)
            {
                // Any exception in this processing is caught and logged here, so it does not leave
                // the callback. The finally block still disposes the IAsyncResult.
                Logger.Instance.WriteError(ex.Message);
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private void SendNotification(Host host, ManifestMetadata manifestMetadata, Result result, Status successStatus)
        {          
            // Example: a successful result with successStatus PackageMetadataIsInvalid yields that
            // status, while any failed result yields Failed. In both cases the result's Failure
            // value is passed through unchanged.
            Status status = result.Succeeded ? successStatus:Status.Failed;
            var notification = new ProviderStatusNotification
            {
                Host = host,
                ManifestMetadata = manifestMetadata,
                Status = status,
                Failure=result.Failure
            };

            m_proxy.Send(notification);
        }

        /// <summary>
        /// Takes the status directly instead of deriving it from a Result. Rollback calls it with
        /// Failed and the disconnected failure for each host that is not connected.
        /// </summary>
        private void SendNotification(Host host, ManifestMetadata manifest, Status status, Failure failure= Failure.None)
        {
            var notification = new ProviderStatusNotification
            {
                Host = host,
                ManifestMetadata = manifest,
                Status = status,
                Failure = failure
            };
            m_proxy.Send(notification);
        }

        /// <summary>
        ///     State objects for SHARP requests.
        /// </summary>
        private sealed class SharpRollbackAsyncState
        {
            /// <summary>
            /// Latest installed package of the target, captured when the request is sent. The
            /// rollback callback does not read it.
            /// </summary>
            public ManifestMetadata ManifestMetadata { get; set; }
            public RemoteUpdaterService RemoteUpdaterService { get; set; }
            public RemoteRollback Request { get; set; }
            public TargetContext TargetContext { get; set; }
        }

        /// <summary>
        ///     State objects for SHARP requests.
        /// </summary>
        private sealed class SharpUpdateAsyncState
        { 
            /// <summary>
            /// Carries the request, target and service from Update to EndSendUpdateCallback. The
            /// notification there takes its manifest metadata from TargetContext.Manifest instead.
            /// </summary>
            public RemoteUpdaterService RemoteUpdaterService { get; set; }
            public RemoteUpdate Request { get; set; }
            public TargetContext TargetContext { get; set; }
        }
    }
}
