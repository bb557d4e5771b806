/*
 * Disposable adapter that connects to an updater service at a given IP endpoint.
 */
using System;
using System.Net;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    public interface IUpdateAdapter : IDisposable
    {
        void ConnectUpdaterService(IPEndPoint roleIpEndPoint);
    }
}
