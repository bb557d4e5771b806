/*
 * Writes a named value under a subkey of the requested hive, creating the subkey if needed, with
 * the value kind mapped onto Microsoft.Win32.RegistryValueKind.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using MediatR;
using RegistryValueKind = Microsoft.Win32.RegistryValueKind;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Registry
{
    public class RegistrySetValueHandler : RequestHandler<RegistrySetValueRequest>
    {
        private readonly IMapper m_mapper;
        private readonly IRegistryHiveFactory m_hiveFactory;

        public RegistrySetValueHandler(IMapper mapper, IRegistryHiveFactory hiveFactory)
        {
            m_mapper = mapper;
            m_hiveFactory = hiveFactory;
        }

        protected override void Handle(RegistrySetValueRequest request)
        {
            using (var hive = m_hiveFactory.Create(request.Hive))
            using (var key = hive.CreateSubKey(request.SubKey, true))
            {
                // AutoMapper converts the request's own kind enum into the Win32 RegistryValueKind
                // that SetValue needs.
                var valueKind = m_mapper.Map<RegistryValueKind>(request.ValueKind);
                key.SetValue(request.Name, request.Value, valueKind);
            }
        }
    }
}
