// Stand-in for DasMulli.Win32.ServiceUtils (Windows service registration through the service control
// manager; not served on NuGet for net10.0): registers and deletes services in a file-backed table
// (see ServiceTable) and says on the console what it did.
using System;
using System.Collections.Generic;

namespace DasMulli.Win32.ServiceUtils
{
    public class ServiceDefinition
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string BinaryPath { get; set; }
        public string Credentials { get; set; }
        public bool AutoStart { get; set; }
    }

    public class Win32ServiceCredentials
    {
        public static readonly Win32ServiceCredentials LocalSystem = new Win32ServiceCredentials("LocalSystem");

        private Win32ServiceCredentials(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    public class ServiceDefinitionBuilder
    {
        private readonly ServiceDefinition m_definition;

        public ServiceDefinitionBuilder(string serviceName)
        {
            m_definition = new ServiceDefinition { ServiceName = serviceName };
        }

        public ServiceDefinitionBuilder WithDisplayName(string displayName) { m_definition.DisplayName = displayName; return this; }
        public ServiceDefinitionBuilder WithDescription(string description) { m_definition.Description = description; return this; }
        public ServiceDefinitionBuilder WithBinaryPath(string binaryPath) { m_definition.BinaryPath = binaryPath; return this; }
        public ServiceDefinitionBuilder WithCredentials(Win32ServiceCredentials credentials) { m_definition.Credentials = credentials.UserName; return this; }
        public ServiceDefinitionBuilder WithAutoStart(bool autoStart) { m_definition.AutoStart = autoStart; return this; }
        public ServiceDefinition Build() => m_definition;
    }

    public class Win32ServiceManager
    {
        public void CreateOrUpdateService(ServiceDefinition serviceDefinition, bool startImmediately)
        {
            var table = ServiceTable.Load();
            var verb = table.ContainsKey(serviceDefinition.ServiceName) ? "updated" : "created";
            table[serviceDefinition.ServiceName] = serviceDefinition;
            ServiceTable.Save(table);
            Console.WriteLine($"[service manager stand-in] {verb} service '{serviceDefinition.ServiceName}' in {ServiceTable.FilePath}: {serviceDefinition.BinaryPath}");
        }

        public void DeleteService(string serviceName)
        {
            var table = ServiceTable.Load();
            if (!table.Remove(serviceName))
            {
                throw new InvalidOperationException($"The service '{serviceName}' does not exist.");
            }

            ServiceTable.Save(table);
            Console.WriteLine($"[service manager stand-in] deleted service '{serviceName}' from {ServiceTable.FilePath}");
        }
    }
}
