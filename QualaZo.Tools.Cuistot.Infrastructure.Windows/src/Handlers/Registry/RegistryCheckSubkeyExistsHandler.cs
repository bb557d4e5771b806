
/*
 * Answers whether a registry subkey exists under the requested hive. It opens the hive through the
 * injected factory, then tries to open the subkey, and reports whether that returned a key. Both
 * handles are disposed before the answer is returned.
 */
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using QualaZo.Tools.Cuistot.Application.Requests.Service;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Registry
{
    /// <summary>
    /// The handler responsible for checking whether a registry subkey exists.
    /// </summary>
    public class RegistryCheckSubkeyExistsHandler : RequestHandler<RegistryCheckSubkeyExistsRequest, bool>
    {
        private readonly IRegistryHiveFactory m_hiveFactory;

        public RegistryCheckSubkeyExistsHandler(IRegistryHiveFactory hiveFactory)
        {
            m_hiveFactory = hiveFactory;
        }

        protected override bool Handle(RegistryCheckSubkeyExistsRequest request)
        {
            using (var baseKey = m_hiveFactory.Create(request.Hive))
            {
                using (var regKey = baseKey.OpenSubKey(request.SubKey))
                {
                    // A null from OpenSubKey means the path is absent. A using block over null
                    // simply does nothing on exit.
                    return regKey != null;
                }
            }
        }
    }
}
