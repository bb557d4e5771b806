using System;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Manifests
{
    internal interface IManifestProcessor : IDisposable
    {
        IAsyncResult BeginProcess(UpdateScope updateScope, AsyncCallback endProcessCallback, object state);

        ManifestProcessResult EndProcess(IAsyncResult asyncResult);
    }
}
