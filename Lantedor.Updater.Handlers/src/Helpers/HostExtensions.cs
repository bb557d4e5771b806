/*
 * Brings a host's attached-host list in line with the services currently connected through the
 * pairing service. Hosts not yet attached are added, and hosts already attached have their
 * application lists refreshed.
 */
using System.Linq;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Helpers
{
    /// <summary>
    /// Assigns <see cref="Host"/> to references
    /// This ensures the Inventory results are synchronized with connected updater services.
    /// </summary>
    static internal class HostExtensions
    {
        public static void UpdateAttachedHostsApplications(this Host host, PairingService pairingService)
        {
            foreach (RemoteUpdaterService remoteUpdaterService in pairingService.GetConnectedSharps())
            {
                if (remoteUpdaterService == null) continue;
                if (remoteUpdaterService.Host == null) continue;

                var targetedHost = remoteUpdaterService.Host;

                // Matching uses Equals, so an attached entry may be a different object describing
                // the same host, and in that case its applications are replaced from the connected
                // service's host. When both are the same reference nothing is copied, since they
                // are one object. A missing entry is added as the service's own host object. Null
                // services and services without a host are skipped.
                Host notificationHost = host.AttachedHosts.FirstOrDefault(h => h.Equals(targetedHost));
                if (notificationHost == null)
                {
                    host.AddAttachedHost(remoteUpdaterService.Host);
                }
                else if (!ReferenceEquals(notificationHost, targetedHost))
                {
                    notificationHost.ReplaceApplications(targetedHost.Applications);
                }
            }
        }
    }
}
