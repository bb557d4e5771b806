using System;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using MediatR;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Service
{
    /// <summary>
    /// The handler responsible for setting the automatic start mode for a specific service.
    /// </summary>
    public class ServiceSetAutomaticStartModeHandler : RequestHandler<ServiceSetAutomaticStartModeRequest>
    {
        protected override void Handle(ServiceSetAutomaticStartModeRequest request)
        {
            if (string.IsNullOrEmpty(request.ServiceName))
                throw new ArgumentNullException("ServiceName", "Service name cannot be empty.");

            using (var serviceRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{request.ServiceName}", true))
            {
                if (serviceRegKey == null)
                    throw new KeyNotFoundException("Registry key was not found.");

                serviceRegKey.SetValue("Start", (int)request.Mode, RegistryValueKind.DWord);
            }
        }
    }
}
