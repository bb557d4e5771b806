/*
 * Reports whether a connection succeeded and which server URI answered.
 */
using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public interface IConnectionResult
    {
        bool Connected { get; }

        bool TryGetConnectedServerUri(out Uri uri);
    }
}
