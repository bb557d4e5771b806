using System;
using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Services
{
    /// <summary>
    /// The Windows registry behind <see cref="IRegistryHiveFactory"/>.
    /// </summary>
    public class RegistryHiveFactory : IRegistryHiveFactory
    {
        public IRegistryKey Create(Hive hive)
        {
            return new WindowsRegistryKey(RegistryKey.OpenBaseKey((RegistryHive)Enum.Parse(typeof(RegistryHive), hive.ToString()), RegistryView.Default));
        }

        private class WindowsRegistryKey : IRegistryKey
        {
            private readonly RegistryKey m_key;

            public WindowsRegistryKey(RegistryKey key)
            {
                m_key = key;
            }

            public IRegistryKey OpenSubKey(string name, bool writable = false)
            {
                var key = m_key.OpenSubKey(name, writable);
                return key == null ? null : new WindowsRegistryKey(key);
            }

            public IRegistryKey CreateSubKey(string subkey, bool writable) => new WindowsRegistryKey(m_key.CreateSubKey(subkey, writable));

            public object GetValue(string name) => m_key.GetValue(name);

            public void SetValue(string name, object value, RegistryValueKind valueKind) => m_key.SetValue(name, value, valueKind);

            public void DeleteValue(string name) => m_key.DeleteValue(name);

            public void Dispose() => m_key.Dispose();
        }
    }
}
