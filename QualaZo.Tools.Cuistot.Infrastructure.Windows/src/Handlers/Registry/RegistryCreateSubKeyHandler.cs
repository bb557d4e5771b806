/*
 * Ensures a registry subkey exists under the requested hive by calling CreateSubKey through a hive
 * opened by the injected factory. It passes true as the second argument. The resulting key is only
 * needed for its side effect, so it and the hive are disposed at once and nothing is returned.
 */
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Registry
{
    /// <summary>
    /// The handler responsible for creating a registry subkey.
    /// </summary>
    public class RegistryCreateSubKeyHandler : RequestHandler<RegistryCreateSubKeyRequest>
    {
        private readonly IRegistryHiveFactory m_hiveFactory;

        public RegistryCreateSubKeyHandler(Interfaces.IRegistryHiveFactory hiveFactory)
        {
            m_hiveFactory = hiveFactory;
        }

        protected override void Handle(RegistryCreateSubKeyRequest request)
        {
            using (var baseKey = m_hiveFactory.Create(request.Hive))
            {
                // The handle from CreateSubKey is never read; the using block just releases it.
                using (var regKey = baseKey.CreateSubKey(request.SubKey, true))
                {
                    return;
                }
            }
        }
    }
}
