/*
 * Decides which connected updater services should receive a manifest for an update scope. It keeps
 * only services whose host the scope authorizes. Then, if the update store holds no update for the
 * scope, it drops hosts that already have the manifest's package installed; otherwise it asks the
 * stored update which hosts still need to process the manifest. Services left out as skipped or
 * already installed are marked successful on the processing result and get a status notification
 * through the provider proxy.
 */
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Provider;

namespace Lantedor.Updater.Handlers.Management.Manifests
{
    internal sealed class UpdaterServiceSelector
    {
        private readonly PairingService m_pairingService;

        private readonly IProxy m_proxy;

        private readonly UpdateStore m_updateStore;

        public UpdaterServiceSelector(HostHandlerContext hostHandlerContext, UpdateStore updateStore)
        {
            m_pairingService = hostHandlerContext.PairingService;
            m_updateStore = updateStore;
            m_proxy = hostHandlerContext.ProviderProxy;
        }

        public ICollection<RemoteUpdaterService> Select(UpdateScope updateScope, ManifestProcessResult processingResult)
        {
            IList<RemoteUpdaterService> connectedServices = m_pairingService.GetConnectedSharps();

            // The Select is an identity projection, so the list holds the authorized services in
            // their connected order.
            List<RemoteUpdaterService> selectedServices = connectedServices.Where(e => updateScope.IsAuthorized(e.Host)).Select(e => e).ToList();

            Update update = m_updateStore.GetUpdate(updateScope);
            if (update == null)
                return new List<RemoteUpdaterService>(FilterOutAlreadyInstalled(selectedServices, updateScope, processingResult));

            // Membership is tested with Contains on the returned collection, so a service is a
            // target only when its host is found there by that collection's equality.
            ICollection<Host> selectedHosts = update.FindHostsNeedingToProcessManifest(updateScope, selectedServices.Select(e => e.Host).ToList());

            List<RemoteUpdaterService> targets = selectedServices.Where(e => selectedHosts.Contains(e.Host)).Select(e => e).ToList();
            List<RemoteUpdaterService> skippedTargets = selectedServices.Where(e => !selectedHosts.Contains(e.Host)).Select(e => e).ToList();

            foreach (RemoteUpdaterService skippedTarget in skippedTargets)
            {
                processingResult.SetSuccessfulOutcome(skippedTarget);
                // The manifest comes from the stored update's scope rather than the scope passed
                // in, and SendNotification dereferences it, so it must not be null.
                SendNotification(skippedTarget.Host, update.Scope.GetManifest(skippedTarget.Host), Status.Skipped);
            }

            return targets;
        }

        private IEnumerable<RemoteUpdaterService> FilterOutAlreadyInstalled(IEnumerable<RemoteUpdaterService> updaterServices, UpdateScope updateScope, ManifestProcessResult processingResult)
        {
            IList<RemoteUpdaterService> filteredServices = new List<RemoteUpdaterService>();
            foreach (RemoteUpdaterService service in updaterServices)
            {
                Host host = service.Host;
                Manifest manifest = updateScope.GetManifest(host);
                // Services with no manifest, empty metadata or no matching application are dropped
                // silently: they are neither returned nor given an outcome or notification.
                if (manifest == null || manifest.Metadata.IsEmpty) continue;

                Application application = host.GetApplication(updateScope.ApplicationType);
                if (application == null) continue;

                // A host whose latest installed package equals the manifest metadata by == is
                // counted successful and reported as AlreadyInstalled; any other host is kept as a
                // target.
                if (manifest.Metadata == application.LatestPackageInstalled)
                {
                    Logger.Instance.WriteInfo(TraceSourceType.Handlers, string.Format("{0} {1} has already been installed on {2} {3}.", manifest.Metadata.UpdateType, manifest.Metadata.PackageName,host.Type, host.Name));
                    processingResult.SetSuccessfulOutcome(service);
                    SendNotification(host, manifest, Status.AlreadyInstalled);
                }
                else
                {
                    filteredServices.Add(service);
                }
            }

            return filteredServices;
        }

        private void SendNotification(Host host, Manifest manifest, Status status, Failure failure = Failure.None)
        {
            // Builds a provider status notification for one host and manifest and sends it at once
            // through the provider proxy.
            var notification = new ProviderStatusNotification
            {
                Host = host,
                ManifestMetadata = manifest.Metadata,
                Status = status,
                Failure = failure
            };
            m_proxy.Send(notification);
        }
    }
}
