/*
 * Writes a service's start mode straight into the Start value of its key under HKLM
 * SYSTEM\CurrentControlSet\Services. It is the counterpart of the start-mode reader. The name is
 * validated, then the key is opened for writing through the hive factory. A missing key raises
 * KeyNotFoundException; no key is ever created.
 */
using System;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for setting the automatic start mode for a specific service.
    /// </summary>
    public class ServiceSetAutomaticStartModeHandler : RequestHandler<ServiceSetAutomaticStartModeRequest>
    {
        private readonly IRegistryHiveFactory m_hiveFactory;

        public ServiceSetAutomaticStartModeHandler(IRegistryHiveFactory hiveFactory)
        {
            m_hiveFactory = hiveFactory;
        }

        protected override void Handle(ServiceSetAutomaticStartModeRequest request)
        {
            // Only null or empty names are rejected here; whitespace passes on to the registry
            // lookup.
            if (string.IsNullOrEmpty(request.ServiceName))
                throw new ArgumentNullException("ServiceName", "Service name cannot be empty.");

            using (var hive = m_hiveFactory.Create(Hive.LocalMachine))
            using (var serviceRegKey = hive.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{request.ServiceName}", true))
            {
                if (serviceRegKey == null)
                    throw new KeyNotFoundException("Registry key was not found.");

                // The enum is stored as its integer in a DWORD, so mode 3 writes 3, which the
                // start-mode reader casts back to the same StartMode.
                serviceRegKey.SetValue("Start", (int)request.Mode, RegistryValueKind.DWord);
            }
        }
    }
}
