/*
 * Reads one named value from a subkey of the requested hive, with the subkey opened read-only.
 */
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Registry
{
    public class RegistryGetSubkeyValueHandler : RequestHandler<RegistryGetSubkeyValueRequest, object>
    {
        private readonly IRegistryHiveFactory m_hiveFactory;

        public RegistryGetSubkeyValueHandler(IRegistryHiveFactory hiveFactory)
        {
            m_hiveFactory = hiveFactory;
        }

        protected override object Handle(RegistryGetSubkeyValueRequest request)
        {
            using (var hive = m_hiveFactory.Create(request.Hive))
            using (var key = hive.OpenSubKey(request.SubKey))
            {
                // Returns null when the subkey or the value is missing. The value is read before
                // both usings dispose the key and the hive.
                return key?.GetValue(request.Name);
            }
        }
    }
}
