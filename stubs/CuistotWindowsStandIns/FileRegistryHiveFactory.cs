// Stand-in for the Windows registry behind IRegistryHiveFactory (Microsoft.Win32.Registry throws
// PlatformNotSupportedException off Windows): every key of every hive is kept in one JSON file,
// registry.json in the folder named by the CUISTOT_STANDIN_STATE environment variable (default: a
// "cuistot-standins" folder in the temporary folder). Key paths are case-insensitive, as in Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;

namespace Cuistot.WindowsStandIns
{
    public class FileRegistryHiveFactory : IRegistryHiveFactory
    {
        private static readonly object s_lock = new object();

        public static string StateFolder =>
            Environment.GetEnvironmentVariable("CUISTOT_STANDIN_STATE") ?? Path.Combine(Path.GetTempPath(), "cuistot-standins");

        public static string FilePath => Path.Combine(StateFolder, "registry.json");

        public IRegistryKey Create(Hive hive) => new FileRegistryKey(hive.ToString());

        // key path -> value name -> [kind, value as text]
        private static Dictionary<string, Dictionary<string, string[]>> Load()
        {
            var table = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(File.ReadAllText(FilePath))
                : new Dictionary<string, Dictionary<string, string[]>>();
            return new Dictionary<string, Dictionary<string, string[]>>(table, StringComparer.OrdinalIgnoreCase);
        }

        private static void Save(Dictionary<string, Dictionary<string, string[]>> table)
        {
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(table, new JsonSerializerOptions { WriteIndented = true }));
        }

        private class FileRegistryKey : IRegistryKey
        {
            private readonly string m_path;

            public FileRegistryKey(string path)
            {
                m_path = path;
            }

            private string Child(string name) => m_path + "\\" + name.Trim('\\');

            public IRegistryKey OpenSubKey(string name, bool writable = false)
            {
                lock (s_lock)
                {
                    return Load().ContainsKey(Child(name)) ? new FileRegistryKey(Child(name)) : null;
                }
            }

            public IRegistryKey CreateSubKey(string subkey, bool writable)
            {
                lock (s_lock)
                {
                    var table = Load();
                    var path = m_path;
                    foreach (var part in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                    {
                        path += "\\" + part;
                        if (!table.ContainsKey(path))
                        {
                            table[path] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                        }
                    }

                    Save(table);
                    return new FileRegistryKey(path);
                }
            }

            public object GetValue(string name)
            {
                lock (s_lock)
                {
                    if (!Load().TryGetValue(m_path, out var values) || !new Dictionary<string, string[]>(values, StringComparer.OrdinalIgnoreCase).TryGetValue(name, out var value))
                    {
                        return null;
                    }

                    switch (Enum.Parse<RegistryValueKind>(value[0]))
                    {
                        case RegistryValueKind.DWord: return int.Parse(value[1]);
                        case RegistryValueKind.QWord: return long.Parse(value[1]);
                        case RegistryValueKind.MultiString: return value[1].Split('\n');
                        default: return value[1];
                    }
                }
            }

            public void SetValue(string name, object value, RegistryValueKind valueKind)
            {
                lock (s_lock)
                {
                    var table = Load();
                    if (!table.TryGetValue(m_path, out var values))
                    {
                        throw new IOException($"The key '{m_path}' does not exist.");
                    }

                    var text = value is string[] lines ? string.Join("\n", lines) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    values[name] = new[] { (valueKind == RegistryValueKind.Unknown ? RegistryValueKind.String : valueKind).ToString(), text };
                    Save(table);
                }
            }

            public void DeleteValue(string name)
            {
                lock (s_lock)
                {
                    var table = Load();
                    if (!table.TryGetValue(m_path, out var values) || !values.Remove(name))
                    {
                        throw new ArgumentException($"No value named '{name}' exists in '{m_path}'.");
                    }

                    Save(table);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
