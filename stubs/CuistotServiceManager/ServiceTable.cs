// Stand-in for the Windows service control manager's service database: a JSON file
// (service-table.json beside this assembly) holding one entry per registered service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DasMulli.Win32.ServiceUtils
{
    internal static class ServiceTable
    {
        public static string FilePath => Path.Combine(AppContext.BaseDirectory, "service-table.json");

        public static Dictionary<string, ServiceDefinition> Load()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, ServiceDefinition>>(File.ReadAllText(FilePath))
                : new Dictionary<string, ServiceDefinition>();
        }

        public static void Save(Dictionary<string, ServiceDefinition> table)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(table, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
