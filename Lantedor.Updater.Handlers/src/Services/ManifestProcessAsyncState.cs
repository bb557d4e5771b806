/*
 * Holds an update scope and a manifest processor together as one settable state object with two
 * properties.
 */
using Lantedor.Updater.Handlers.Management.Manifests;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Services
{
    internal sealed class ManifestProcessAsyncState
    {
        #region Properties
        public UpdateScope UpdateScope { get; set; }
        public IManifestProcessor Processor { get; set; }
        #endregion
    }
}
