/*
 * Deletes one named value under a subkey of the requested hive, treating a missing subkey or a
 * missing value as nothing to do.
 */
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using QualaZo.Tools.Cuistot.Common.Logging;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Registry
{
    public class RegistryDeleteValueHandler : RequestHandler<RegistryDeleteValueRequest>
    {
        private readonly IRegistryHiveFactory m_hiveFactory;
        private readonly ILog m_log;

        public RegistryDeleteValueHandler(IRegistryHiveFactory hiveFactory, ILogger logger)
        {
            m_hiveFactory = hiveFactory;
            m_log = logger.GetLog(nameof(RegistryDeleteValueHandler));
        }

        protected override void Handle(RegistryDeleteValueRequest request)
        {
            using (var hive = m_hiveFactory.Create(request.Hive))
            using (var key = hive.OpenSubKey(request.SubKey, true))
            {
                try
                {
                    // The key is opened writable because deletion needs write access. A null key,
                    // meaning the subkey is missing, skips the delete silently with no log. Only a
                    // missing value is logged, at Information level; other exceptions propagate.
                    key?.DeleteValue(request.Name);
                }
                catch (System.ArgumentException)
                {
                    // value does not exists, ignore it
                    m_log.Information($"RegistryDeleteValue. key:'{request.SubKey}\\{request.Name}' not found, do nothing.");
                }
            }
        }
    }
}
