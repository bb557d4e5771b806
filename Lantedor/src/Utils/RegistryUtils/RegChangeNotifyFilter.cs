using System;
using Microsoft.Win32;

namespace Lantedor.Utils.RegistryUtils
{
    /// <summary>
    /// The notification filter flags to be used in monitoring a registry key.
    /// </summary>
    /// <remarks>
    ///     Multiple filter values may be specified. A change in any one of the values
    ///     specified will cause the event to be signaled.
    /// </remarks>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 0x0001,
        Attribute = 0x0002,
        Value = 0x0004,
        Security = 0x0008,
    }
}
