/*
 * Groups the host, pairing service, provider proxy, service installation path and updater callback
 * as settable properties, so handler code can receive these dependencies through one object.
 */
using Lantedor.Updater.Handlers.Management.Pairing;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater.Handlers.HostHandlers
{
    internal sealed class HostHandlerContext
    {
        #region Properties
        public Host Host { get; set; }
        public PairingService PairingService { get; set; }
        public ProviderProxy ProviderProxy { get; set; }
        public string ServiceInstallationPath { get; set; }
        public IUpdaterCallback UpdaterCallback { get; set; }
        #endregion
    }
}
