using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Capabilities;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning
{
    internal class CapabilitiesMatcher
    {
        /// <summary>
        /// Returns the appropriate client version based on server's capabilities.
        /// </summary>
        /// <param name="clientController">Client's controller.</param>
        /// <param name="clientControllerVersion">Client's controller version.</param>
        /// <param name="serverCapabilities">All server supported controllers and versions.</param>
        /// <returns>The appropriate client version.</returns>
        public int Match(Controller clientController, int clientControllerVersion, List<ControllerVersion> serverCapabilities)
        {
            var serverVersion = GetControllerCapability(serverCapabilities, clientController);
            return clientControllerVersion > serverVersion ? serverVersion : clientControllerVersion;
        }

        private int GetControllerCapability(List<ControllerVersion> controllerCapabilities, Controller controller)
        {
            foreach (var controllerCapability in controllerCapabilities)
            {
                if (controllerCapability.Controller == controller)
                {
                    return controllerCapability.Version;
                }
            }
            throw new ArgumentException($"No capability was found for controller {controller}.");
        }
    }
}
