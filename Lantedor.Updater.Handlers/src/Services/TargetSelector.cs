/*
 * Turns requested hosts, or an update's unsuccessful targets, into target contexts. Patroller
 * hosts are replaced by the host this selector was built with, and MobileSharp hosts by the equal
 * host object held by a connected updater service from the pairing service, falling back to the
 * given host when none matches.
 */
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Services
{

  internal sealed class TargetSelector
  {
    #region Private Fields

    private readonly Host m_host;
    private readonly PairingService m_pairingService;

    #endregion

    #region Constructors

    public TargetSelector(Host host, PairingService pairingService)
    {
      m_pairingService = pairingService;
      m_host = host;
    }

    #endregion

    #region Public Methods

    public IList<TargetContext> SelectTargets(ApplicationType applicationType, IEnumerable<Host> hosts)
    {
      List<TargetContext> output = new List<TargetContext>();
      IList<RemoteUpdaterService> connectedSharps = m_pairingService.GetConnectedSharps();

      foreach (Host givenHost in hosts)
      {
        // Hosts of any other type add no target, so the output can be shorter than the input.
        switch (givenHost.Type)
        {
          case HostType.Patroller:
            output.Add(new TargetContext() { Host = m_host, ApplicationType = applicationType });
            break;
          case HostType.MobileSharp:
            Host connectedSharp = connectedSharps
             .Where(r => r.Host.Equals(givenHost))
             .Select(r => r.Host)
             .FirstOrDefault();

            // When not found, just use the given host
            Host target = connectedSharp ?? givenHost;
            output.Add(new TargetContext() { Host = target, ApplicationType = applicationType });
            break;
        }
      }

      return output;
    }

    public IList<TargetContext> SelectTargets(Update update, ICollection<Host> hosts)
    {
      // A null update yields an empty list rather than an exception.
      if (update == null)
      {
        return new List<TargetContext>();
      }

      // When no host is specified, target the hosts that were unsuccessful in this update.
      List<Host> filteredHosts;
      // filteredHosts is taken before the loop below rewrites each context's host, so a kept
      // context's new host must equal one of these original hosts.
      if (hosts == null || !hosts.Any())
      {
        filteredHosts = new List<Host>();
        filteredHosts.AddRange(update.UnsuccessfulTargets.Select(t => t.Host).ToList());
      }
      else
      {
        filteredHosts = hosts.ToList();
      }

      IList<RemoteUpdaterService> connectedSharps = m_pairingService.GetConnectedSharps();

      // Contexts are changed in place, so the update's own UnsuccessfulTargets carry the rewritten
      // hosts afterwards; contexts of other host types get a null host.
      foreach (TargetContext context in update.UnsuccessfulTargets)
      {
        if (context.Host == null)
        {
          continue;
        }

        Host target = null;

        switch (context.Host.Type)
        {
          case HostType.Patroller:
            target = m_host;
            break;
          case HostType.MobileSharp:
            Host givenHost = context.Host;
            Host connectedSharp = connectedSharps
              .Where(r => r.Host.Equals(givenHost))
              .Select(r => r.Host)
              .FirstOrDefault();

            // When not found, just use the given host
            target = connectedSharp ?? givenHost;
            break;
        }

        context.Host = target;
      }

      // Only contexts whose host is in filteredHosts are returned, compared through the hosts'
      // Equals.
      return update.UnsuccessfulTargets
        .Where(c => filteredHosts.Contains(c.Host))
        .ToList();
    }

    #endregion
  }
}
