/*
 * Holds the latest server capability list behind a lock and hands out copies, so callers never
 * share the stored list. Each accepted Update replaces the whole list and then raises
 * CapabilitiesAvailable.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    internal class ServerCapabilities
    {
        private readonly object m_capabilitiesListSyncRoot = new object();
        private List<ControllerVersion> m_capabilities = new List<ControllerVersion>();

        public List<ControllerVersion> Capabilities
        {
            get
            {
                lock (m_capabilitiesListSyncRoot)
                    return new List<ControllerVersion>(m_capabilities);
            }
            private set
            {
                // Rejected before the lock is taken, so a bad update leaves the previous list in
                // place and raises no event.
                if (value == null || value.Count == 0)
                    throw new ArgumentException("The list should exist and contain some capabilities.");

                lock (m_capabilitiesListSyncRoot)
                    m_capabilities = new List<ControllerVersion>(value);

                // Raised outside the lock with a fresh copy read through the getter; if another
                // update lands in between, the event carries that newer list.
                RaiseCapabilitiesReceived(Capabilities);
            }
        }

        /// <summary>
        /// Triggered when the server capabilities are available.
        /// </summary>
        public event EventHandler<CapabilitiesEventArgs> CapabilitiesAvailable;

        public void Update(CapabilityResponse capabilityResponse)
        {
            Guard.CheckForNullArgument(capabilityResponse, nameof(capabilityResponse));
            Capabilities = capabilityResponse.Capabilities;
        }

        private void RaiseCapabilitiesReceived(List<ControllerVersion> capabilities)
        {
            // The sender is always null here.
            CapabilitiesAvailable?.Invoke(null, new CapabilitiesEventArgs(capabilities));
        }
    }
}
