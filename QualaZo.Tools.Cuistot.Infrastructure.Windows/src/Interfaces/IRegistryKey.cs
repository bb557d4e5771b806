using System;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces
{
    /// <summary>
    /// One open registry key: the members of a registry key that the registry handlers use.
    /// OpenSubKey returns null when the key does not exist.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenSubKey(string name, bool writable = false);

        IRegistryKey CreateSubKey(string subkey, bool writable);

        object GetValue(string name);

        void SetValue(string name, object value, RegistryValueKind valueKind);

        void DeleteValue(string name);
    }
}
